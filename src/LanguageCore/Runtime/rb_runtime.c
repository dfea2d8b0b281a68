/* Runtime of the Modula-2 translator: the rb_* functions that the emitted C calls. */
#include <ctype.h>
#include <errno.h>
#include <inttypes.h>
#include <math.h>
#include <regex.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

static void rb_console_write_text(const char *text)
{
    fputs(text, stdout);
}

static void rb_console_write_integer(int value, int width)
{
    printf("%*d", width, value);
}

static void rb_console_write_real(double value, int precision)
{
    printf("%.*g", precision, value);
}

static void rb_console_newline(void)
{
    putchar('\n');
}

static int rb_console_read_line(char *buffer, size_t capacity)
{
    size_t length = 0;
    int character = getchar();
    if (character == EOF)
        return 0;
    while (character != EOF && character != '\n') {
        if (length + 1 < capacity)
            buffer[length++] = (char)character;
        character = getchar();
    }
    if (length > 0 && buffer[length - 1] == '\r')
        length--;
    if (capacity > 0)
        buffer[length] = '\0';
    return 1;
}

static int rb_console_read_number(double *value)
{
    double number;
    int character;
    if (scanf("%lf", &number) != 1)
        return 0;
    *value = number;
    do
        character = getchar();
    while (character == ' ' || character == '\t');
    if (character == '\r')
        character = getchar();
    if (character != '\n' && character != EOF)
        ungetc(character, stdin);
    return 1;
}

static double rb_math_sqrt(double value) { return sqrt(value); }
static double rb_math_sin(double value) { return sin(value); }
static double rb_math_cos(double value) { return cos(value); }
static double rb_math_tan(double value) { return tan(value); }
static double rb_math_atan(double value) { return atan(value); }
static double rb_math_exp(double value) { return exp(value); }
static double rb_math_ln(double value) { return log(value); }
static double rb_math_log10(double value) { return log10(value); }
static double rb_math_abs(double value) { return fabs(value); }

static int rb_argument_count;
static char **rb_argument_values;

/* glibc hands a constructor the program's argc and argv, since the generated main takes none. */
__attribute__((constructor)) static void rb_args_capture(int count, char **values)
{
    rb_argument_count = count;
    rb_argument_values = values;
}

static int rb_args_count(void)
{
    return rb_argument_count > 1 ? rb_argument_count - 1 : 0;
}

static const char *rb_args_get(int index)
{
    return index >= 0 && index < rb_args_count() ? rb_argument_values[index + 1] : "";
}

static double rb_datetime_now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return (double)now.tv_sec + now.tv_nsec / 1e9;
}

static const char *rb_datetime_format_value(double value, const char *format, int utc)
{
    static char buffer[256];
    time_t seconds = (time_t)floor(value);
    struct tm parts;
    if ((utc ? gmtime_r(&seconds, &parts) : localtime_r(&seconds, &parts)) == NULL ||
        strftime(buffer, sizeof buffer, format, &parts) == 0)
        return "";
    return buffer;
}

typedef struct rb_entry {
    int key;
    int value;
} rb_entry;

typedef struct rb_map {
    int live;
    rb_entry *entries;
    size_t count;
    size_t capacity;
} rb_map;

static rb_map *rb_maps;
static int rb_map_total;

static rb_map *rb_handle_map(int handle)
{
    return handle > 0 && handle <= rb_map_total && rb_maps[handle - 1].live ? &rb_maps[handle - 1] : NULL;
}

/* The index of key in the map's sorted entries, or where it would be inserted. */
static size_t rb_handle_find(const rb_map *map, int key)
{
    size_t low = 0, high = map->count;
    while (low < high) {
        size_t middle = low + (high - low) / 2;
        if (map->entries[middle].key < key)
            low = middle + 1;
        else
            high = middle;
    }
    return low;
}

static int rb_handle_create(int kind)
{
    rb_map *grown;
    if (kind != 4 || (grown = realloc(rb_maps, (size_t)(rb_map_total + 1) * sizeof *grown)) == NULL)
        return 0;
    rb_maps = grown;
    rb_maps[rb_map_total] = (rb_map){1, NULL, 0, 0};
    return ++rb_map_total;
}

static int rb_handle_set_ii(int handle, int key, int value)
{
    rb_map *map = rb_handle_map(handle);
    size_t index;
    if (map == NULL)
        return 0;
    index = rb_handle_find(map, key);
    if (index < map->count && map->entries[index].key == key) {
        map->entries[index].value = value;
        return 1;
    }
    if (map->count == map->capacity) {
        size_t capacity = map->capacity > 0 ? map->capacity * 2 : 8;
        rb_entry *entries = realloc(map->entries, capacity * sizeof *entries);
        if (entries == NULL)
            return 0;
        map->entries = entries;
        map->capacity = capacity;
    }
    memmove(map->entries + index + 1, map->entries + index, (map->count - index) * sizeof *map->entries);
    map->entries[index] = (rb_entry){key, value};
    map->count++;
    return 1;
}

static rb_entry *rb_handle_entry(rb_map *map, int key)
{
    size_t index = map != NULL ? rb_handle_find(map, key) : 0;
    return map != NULL && index < map->count && map->entries[index].key == key ? &map->entries[index] : NULL;
}

static int rb_handle_has_integer(int handle, int key)
{
    return rb_handle_entry(rb_handle_map(handle), key) != NULL;
}

static int rb_handle_get_ii(int handle, int key)
{
    rb_entry *entry = rb_handle_entry(rb_handle_map(handle), key);
    return entry != NULL ? entry->value : 0;
}

static int rb_handle_delete_integer(int handle, int key)
{
    rb_map *map = rb_handle_map(handle);
    rb_entry *entry = rb_handle_entry(map, key);
    if (entry == NULL)
        return 0;
    memmove(entry, entry + 1, (size_t)(map->entries + map->count - entry - 1) * sizeof *entry);
    map->count--;
    return 1;
}

static int rb_handle_count(int handle)
{
    rb_map *map = rb_handle_map(handle);
    return map != NULL ? (int)map->count : 0;
}

static int rb_handle_clear(int handle)
{
    rb_map *map = rb_handle_map(handle);
    if (map == NULL)
        return 0;
    map->count = 0;
    return 1;
}

static int rb_handle_destroy(int handle)
{
    rb_map *map = rb_handle_map(handle);
    if (map == NULL)
        return 0;
    free(map->entries);
    *map = (rb_map){0, NULL, 0, 0};
    return 1;
}

/* splitmix64: any seed, zero included, gives a full-period sequence. */
static uint64_t rb_random_state = 0x853c49e6748fea9bULL;

static uint64_t rb_random_next(void)
{
    uint64_t value = rb_random_state += 0x9e3779b97f4a7c15ULL;
    value = (value ^ (value >> 30)) * 0xbf58476d1ce4e5b9ULL;
    value = (value ^ (value >> 27)) * 0x94d049bb133111ebULL;
    return value ^ (value >> 31);
}

static int rb_random_seed(uint64_t seed)
{
    rb_random_state = seed;
    return 1;
}

static uint32_t rb_random_u32(void)
{
    return (uint32_t)(rb_random_next() >> 32);
}

static int32_t rb_random_range(int32_t low, int32_t high)
{
    uint64_t span, limit, value;
    if (high < low)
        return low;
    span = (uint64_t)((int64_t)high - low) + 1;
    limit = 0x100000000ULL - 0x100000000ULL % span;
    do
        value = rb_random_u32();
    while (value >= limit);
    return (int32_t)(low + (int64_t)(value % span));
}

static double rb_random_real(void)
{
    return (double)(rb_random_next() >> 11) * 0x1.0p-53;
}

static int rb_text_fits(int written, size_t capacity)
{
    return written >= 0 && (size_t)written < capacity;
}

static int rb_integer_parse_i64(const char *text, int64_t *value)
{
    const char *digits = text + (*text == '+' || *text == '-');
    char *end;
    long long number;
    if (!isdigit((unsigned char)*digits))
        return 0;
    errno = 0;
    number = strtoll(text, &end, 10);
    if (*end != '\0' || errno == ERANGE)
        return 0;
    *value = number;
    return 1;
}

static int rb_integer_parse_u64(const char *text, uint64_t *value)
{
    char *end;
    unsigned long long number;
    if (!isdigit((unsigned char)*text))
        return 0;
    errno = 0;
    number = strtoull(text, &end, 10);
    if (*end != '\0' || errno == ERANGE)
        return 0;
    *value = number;
    return 1;
}

static int rb_float_parse(const char *text, double *value)
{
    char *end;
    double number;
    if (*text == '\0' || isspace((unsigned char)*text))
        return 0;
    number = strtod(text, &end);
    if (*end != '\0')
        return 0;
    *value = number;
    return 1;
}

static int rb_boolean_parse(const char *text, int *value)
{
    if (strcasecmp(text, "TRUE") != 0 && strcasecmp(text, "FALSE") != 0)
        return 0;
    *value = strcasecmp(text, "TRUE") == 0;
    return 1;
}

static int rb_integer_format_i64(int64_t value, char *buffer, size_t capacity)
{
    return rb_text_fits(snprintf(buffer, capacity, "%" PRId64, value), capacity);
}

static int rb_integer_format_u64(uint64_t value, char *buffer, size_t capacity)
{
    return rb_text_fits(snprintf(buffer, capacity, "%" PRIu64, value), capacity);
}

static int rb_float_format(double value, int precision, char *buffer, size_t capacity)
{
    return rb_text_fits(snprintf(buffer, capacity, "%.*f", precision, value), capacity);
}

static const char *rb_boolean_format(int value)
{
    return value ? "TRUE" : "FALSE";
}

static size_t rb_string_length(const char *text)
{
    return strlen(text);
}

static int rb_string_utf8_valid(const char *text)
{
    const unsigned char *byte = (const unsigned char *)text;
    while (*byte != 0) {
        uint32_t point;
        int extra;
        if (*byte < 0x80) {
            byte++;
            continue;
        }
        if (*byte >= 0xc2 && *byte <= 0xdf)
            extra = 1, point = *byte & 0x1f;
        else if ((*byte & 0xf0) == 0xe0)
            extra = 2, point = *byte & 0x0f;
        else if (*byte >= 0xf0 && *byte <= 0xf4)
            extra = 3, point = *byte & 0x07;
        else
            return 0;
        for (int index = 1; index <= extra; index++) {
            if ((byte[index] & 0xc0) != 0x80)
                return 0;
            point = point << 6 | (byte[index] & 0x3f);
        }
        if ((extra == 2 && (point < 0x800 || (point >= 0xd800 && point <= 0xdfff))) ||
            (extra == 3 && (point < 0x10000 || point > 0x10ffff)))
            return 0;
        byte += extra + 1;
    }
    return 1;
}

/* Either text may be the output buffer itself: second is moved into place before first. */
static int rb_string_concat(char *output, size_t capacity, const char *first, const char *second)
{
    size_t first_length = strlen(first), second_length = strlen(second), first_kept, second_kept;
    if (capacity == 0)
        return 0;
    first_kept = first_length < capacity - 1 ? first_length : capacity - 1;
    second_kept = second_length < capacity - 1 - first_kept ? second_length : capacity - 1 - first_kept;
    memmove(output + first_kept, second, second_kept);
    memmove(output, first, first_kept);
    output[first_kept + second_kept] = '\0';
    return first_kept + second_kept == first_length + second_length;
}

static int rb_string_copy(char *output, size_t capacity, const char *text)
{
    return rb_string_concat(output, capacity, text, "");
}

static int rb_string_equals(const char *first, const char *second)
{
    return strcmp(first, second) == 0;
}

/* POSIX matching is leftmost-longest, so a whole match, if any, is the match found at 0. */
static int rb_regex_find(const char *text, const char *pattern, int whole)
{
    regex_t expression;
    regmatch_t match;
    int found;
    if (regcomp(&expression, pattern, REG_EXTENDED) != 0)
        return 0;
    found = regexec(&expression, text, 1, &match, 0) == 0 &&
        (!whole || (match.rm_so == 0 && (size_t)match.rm_eo == strlen(text)));
    regfree(&expression);
    return found;
}

static int rb_regex_match(const char *text, const char *pattern)
{
    return rb_regex_find(text, pattern, 1);
}

static int rb_regex_search(const char *text, const char *pattern)
{
    return rb_regex_find(text, pattern, 0);
}

static int rb_hex_digit(char character)
{
    const char *digits = "0123456789abcdef";
    const char *found = character != '\0' ? strchr(digits, tolower((unsigned char)character)) : NULL;
    return found != NULL ? (int)(found - digits) : -1;
}

static int rb_crypto_hex_encode(const unsigned char *data, size_t length, char *output, size_t capacity)
{
    if (length * 2 >= capacity)
        return 0;
    for (size_t index = 0; index < length; index++) {
        output[index * 2] = "0123456789abcdef"[data[index] >> 4];
        output[index * 2 + 1] = "0123456789abcdef"[data[index] & 15];
    }
    output[length * 2] = '\0';
    return 1;
}

static int rb_crypto_hex_decode(const char *text, unsigned char *output, size_t capacity, size_t *length)
{
    size_t size = strlen(text), count = size / 2;
    if (size % 2 != 0 || count >= capacity)
        return 0;
    for (size_t index = 0; index < count; index++) {
        int high = rb_hex_digit(text[index * 2]), low = rb_hex_digit(text[index * 2 + 1]);
        if (high < 0 || low < 0)
            return 0;
        output[index] = (unsigned char)(high << 4 | low);
    }
    output[count] = '\0';
    *length = count;
    return 1;
}

static const char rb_base64_alphabet[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static int rb_crypto_base64_encode(const unsigned char *data, size_t length, char *output, size_t capacity)
{
    size_t at = 0;
    if ((length + 2) / 3 * 4 >= capacity)
        return 0;
    for (size_t index = 0; index < length; index += 3) {
        uint32_t group = (uint32_t)data[index] << 16 | (index + 1 < length ? (uint32_t)data[index + 1] << 8 : 0) |
            (index + 2 < length ? data[index + 2] : 0);
        output[at++] = rb_base64_alphabet[group >> 18 & 63];
        output[at++] = rb_base64_alphabet[group >> 12 & 63];
        output[at++] = index + 1 < length ? rb_base64_alphabet[group >> 6 & 63] : '=';
        output[at++] = index + 2 < length ? rb_base64_alphabet[group & 63] : '=';
    }
    output[at] = '\0';
    return 1;
}

/* Padded base64 only: a multiple of four characters, with '=' only as the last one or two. */
static int rb_crypto_base64_decode(const char *text, unsigned char *output, size_t capacity, size_t *length)
{
    size_t size = strlen(text), count = 0;
    if (size % 4 != 0)
        return 0;
    for (size_t index = 0; index < size; index += 4) {
        uint32_t group = 0;
        int padding = 0;
        for (int offset = 0; offset < 4; offset++) {
            char character = text[index + offset];
            const char *found = strchr(rb_base64_alphabet, character);
            if (character == '=' && index + 4 == size && (offset == 3 || (offset == 2 && text[index + 3] == '=')))
                padding++;
            else if (found == NULL || padding > 0)
                return 0;
            group = group << 6 | (uint32_t)(found != NULL ? found - rb_base64_alphabet : 0);
        }
        if (count + 3 - padding >= capacity)
            return 0;
        output[count++] = (unsigned char)(group >> 16);
        if (padding < 2)
            output[count++] = (unsigned char)(group >> 8);
        if (padding < 1)
            output[count++] = (unsigned char)group;
    }
    if (count >= capacity)
        return 0;
    output[count] = '\0';
    *length = count;
    return 1;
}

static uint32_t rb_load_big_endian(const unsigned char *bytes)
{
    return (uint32_t)bytes[0] << 24 | (uint32_t)bytes[1] << 16 | (uint32_t)bytes[2] << 8 | bytes[3];
}

static uint32_t rb_rotate_left(uint32_t value, int count)
{
    return value << count | value >> (32 - count);
}

static uint32_t rb_rotate_right(uint32_t value, int count)
{
    return value >> count | value << (32 - count);
}

/* Pads data as SHA-1 and SHA-2 do, compresses every 64-byte block into state, and writes the first
   words of state as lowercase hex. */
static int rb_sha_digest(const unsigned char *data, size_t length, uint32_t *state, size_t words,
    void (*compress)(uint32_t *, const unsigned char *), char *output, size_t capacity)
{
    unsigned char tail[128] = {0}, digest[32];
    size_t whole = length / 64 * 64, rest = length - whole, tail_length = rest < 56 ? 64 : 128;
    uint64_t bits = (uint64_t)length * 8;
    for (size_t offset = 0; offset < whole; offset += 64)
        compress(state, data + offset);
    memcpy(tail, data + whole, rest);
    tail[rest] = 0x80;
    for (int index = 0; index < 8; index++)
        tail[tail_length - 1 - index] = (unsigned char)(bits >> (8 * index));
    for (size_t offset = 0; offset < tail_length; offset += 64)
        compress(state, tail + offset);
    for (size_t index = 0; index < words * 4; index++)
        digest[index] = (unsigned char)(state[index / 4] >> (24 - 8 * (index % 4)));
    return rb_crypto_hex_encode(digest, words * 4, output, capacity);
}

static void rb_sha1_compress(uint32_t *state, const unsigned char *block)
{
    uint32_t schedule[80], a = state[0], b = state[1], c = state[2], d = state[3], e = state[4];
    for (int index = 0; index < 80; index++) {
        uint32_t mixed, constant, next;
        schedule[index] = index < 16 ? rb_load_big_endian(block + index * 4) :
            rb_rotate_left(schedule[index - 3] ^ schedule[index - 8] ^ schedule[index - 14] ^ schedule[index - 16], 1);
        if (index < 20)
            mixed = (b & c) | (~b & d), constant = 0x5a827999;
        else if (index < 40)
            mixed = b ^ c ^ d, constant = 0x6ed9eba1;
        else if (index < 60)
            mixed = (b & c) | (b & d) | (c & d), constant = 0x8f1bbcdc;
        else
            mixed = b ^ c ^ d, constant = 0xca62c1d6;
        next = rb_rotate_left(a, 5) + mixed + e + constant + schedule[index];
        e = d, d = c, c = rb_rotate_left(b, 30), b = a, a = next;
    }
    state[0] += a, state[1] += b, state[2] += c, state[3] += d, state[4] += e;
}

static const uint32_t rb_sha256_constants[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2,
};

static void rb_sha256_compress(uint32_t *state, const unsigned char *block)
{
    uint32_t schedule[64], work[8];
    memcpy(work, state, sizeof work);
    for (int index = 0; index < 64; index++) {
        uint32_t first, second;
        if (index < 16)
            schedule[index] = rb_load_big_endian(block + index * 4);
        else
            schedule[index] = schedule[index - 16] + schedule[index - 7] +
                (rb_rotate_right(schedule[index - 15], 7) ^ rb_rotate_right(schedule[index - 15], 18) ^ schedule[index - 15] >> 3) +
                (rb_rotate_right(schedule[index - 2], 17) ^ rb_rotate_right(schedule[index - 2], 19) ^ schedule[index - 2] >> 10);
        first = work[7] + (rb_rotate_right(work[4], 6) ^ rb_rotate_right(work[4], 11) ^ rb_rotate_right(work[4], 25)) +
            ((work[4] & work[5]) ^ (~work[4] & work[6])) + rb_sha256_constants[index] + schedule[index];
        second = (rb_rotate_right(work[0], 2) ^ rb_rotate_right(work[0], 13) ^ rb_rotate_right(work[0], 22)) +
            ((work[0] & work[1]) ^ (work[0] & work[2]) ^ (work[1] & work[2]));
        memmove(work + 1, work, 7 * sizeof *work);
        work[4] += first;
        work[0] = first + second;
    }
    for (int index = 0; index < 8; index++)
        state[index] += work[index];
}

static int rb_crypto_sha1(const unsigned char *data, size_t length, char *output, size_t capacity)
{
    uint32_t state[5] = {0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476, 0xc3d2e1f0};
    return rb_sha_digest(data, length, state, 5, rb_sha1_compress, output, capacity);
}

static int rb_crypto_sha224(const unsigned char *data, size_t length, char *output, size_t capacity)
{
    uint32_t state[8] = {0xc1059ed8, 0x367cd507, 0x3070dd17, 0xf70e5939, 0xffc00b31, 0x68581511, 0x64f98fa7, 0xbefa4fa4};
    return rb_sha_digest(data, length, state, 7, rb_sha256_compress, output, capacity);
}

static int rb_crypto_sha256(const unsigned char *data, size_t length, char *output, size_t capacity)
{
    uint32_t state[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    return rb_sha_digest(data, length, state, 8, rb_sha256_compress, output, capacity);
}

static uint32_t rb_crypto_crc32(const unsigned char *data, size_t length)
{
    uint32_t crc = 0xffffffffu;
    for (size_t index = 0; index < length; index++) {
        crc ^= data[index];
        for (int bit = 0; bit < 8; bit++)
            crc = crc >> 1 ^ (0xedb88320u & (0u - (crc & 1)));
    }
    return ~crc;
}

/* The whole file's text, NUL-terminated, to be freed; NULL when it cannot be read. */
static char *rb_json_load(const char *path)
{
    FILE *file = fopen(path, "rb");
    char *text = NULL;
    long size;
    if (file == NULL)
        return NULL;
    if (fseek(file, 0, SEEK_END) == 0 && (size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0 &&
        (text = malloc((size_t)size + 1)) != NULL) {
        text[fread(text, 1, (size_t)size, file)] = '\0';
        if (ferror(file)) {
            free(text);
            text = NULL;
        }
    }
    fclose(file);
    return text;
}

static int rb_json_read_file(const char *path, char *output, size_t capacity)
{
    char *text = rb_json_load(path);
    int fits = text != NULL && rb_string_copy(output, capacity, text);
    free(text);
    return fits;
}

static int rb_json_write_file(const char *path, const char *text)
{
    FILE *file = fopen(path, "wb");
    int written;
    if (file == NULL)
        return 0;
    written = fputs(text, file) >= 0;
    return fclose(file) == 0 && written;
}

static int rb_json_encode_string(const char *text, char *output, size_t capacity)
{
    const char *named = "\"\\\b\f\n\r\t", *letters = "\"\\bfnrt";
    size_t length = 0;
    if (capacity < 3)
        return 0;
    output[length++] = '"';
    for (; *text != '\0'; text++) {
        const char *escape = strchr(named, *text);
        char piece[8] = {*text};
        size_t size;
        if (escape != NULL)
            piece[0] = '\\', piece[1] = letters[escape - named];
        else if ((unsigned char)*text < 0x20)
            snprintf(piece, sizeof piece, "\\u%04x", (unsigned char)*text);
        size = strlen(piece);
        if (length + size + 1 >= capacity)
            return 0;
        memcpy(output + length, piece, size);
        length += size;
    }
    output[length++] = '"';
    output[length] = '\0';
    return 1;
}

static int rb_json_write_string_file(const char *path, const char *token, const char *text)
{
    size_t token_capacity = strlen(token) * 6 + 3, text_capacity = strlen(text) * 6 + 3;
    char *object = malloc(token_capacity + text_capacity + 3);
    int written = 0;
    if (object != NULL) {
        object[0] = '{';
        rb_json_encode_string(token, object + 1, token_capacity);
        strcat(object, ":");
        rb_json_encode_string(text, object + strlen(object), text_capacity);
        strcat(object, "}");
        written = rb_json_write_file(path, object);
    }
    free(object);
    return written;
}

static const char *rb_json_space(const char *at)
{
    while (*at == ' ' || *at == '\t' || *at == '\n' || *at == '\r')
        at++;
    return at;
}

static int rb_json_hex4(const char *at, uint32_t *point)
{
    *point = 0;
    for (int index = 0; index < 4; index++) {
        int digit = rb_hex_digit(at[index]);
        if (digit < 0)
            return 0;
        *point = *point << 4 | (uint32_t)digit;
    }
    return 1;
}

static size_t rb_utf8_encode(uint32_t point, char *bytes)
{
    if (point < 0x80) {
        bytes[0] = (char)point;
        return 1;
    }
    if (point < 0x800) {
        bytes[0] = (char)(0xc0 | point >> 6);
        bytes[1] = (char)(0x80 | (point & 0x3f));
        return 2;
    }
    if (point < 0x10000) {
        bytes[0] = (char)(0xe0 | point >> 12);
        bytes[1] = (char)(0x80 | (point >> 6 & 0x3f));
        bytes[2] = (char)(0x80 | (point & 0x3f));
        return 3;
    }
    bytes[0] = (char)(0xf0 | point >> 18);
    bytes[1] = (char)(0x80 | (point >> 12 & 0x3f));
    bytes[2] = (char)(0x80 | (point >> 6 & 0x3f));
    bytes[3] = (char)(0x80 | (point & 0x3f));
    return 4;
}

/* Reads the JSON string that starts at `at`, unescaped into output when output is not NULL.
   Returns the text after it, or NULL when it is malformed or does not fit. */
static const char *rb_json_string(const char *at, char *output, size_t capacity)
{
    const char *escapes = "\"\\/bfnrt";
    size_t length = 0;
    if (*at++ != '"')
        return NULL;
    while (*at != '"') {
        const char *named = at[0] == '\\' && at[1] != '\0' ? strchr(escapes, at[1]) : NULL;
        char bytes[4] = {*at};
        size_t count = 1;
        uint32_t point, low;
        if ((unsigned char)*at < 0x20)
            return NULL;
        if (*at != '\\')
            at++;
        else if (named != NULL) {
            bytes[0] = "\"\\/\b\f\n\r\t"[named - escapes];
            at += 2;
        } else if (at[1] == 'u' && rb_json_hex4(at + 2, &point)) {
            if (point >= 0xdc00 && point <= 0xdfff)
                return NULL;
            if (point >= 0xd800 && point < 0xdc00) {
                if (at[6] != '\\' || at[7] != 'u' || !rb_json_hex4(at + 8, &low) || low < 0xdc00 || low > 0xdfff)
                    return NULL;
                point = 0x10000 + ((point - 0xd800) << 10) + (low - 0xdc00);
                at += 6;
            }
            count = rb_utf8_encode(point, bytes);
            at += 6;
        } else
            return NULL;
        if (output != NULL) {
            if (length + count >= capacity)
                return NULL;
            memcpy(output + length, bytes, count);
        }
        length += count;
    }
    if (output != NULL) {
        if (length >= capacity)
            return NULL;
        output[length] = '\0';
    }
    return at + 1;
}

/* Skips the JSON value at `at`; the text after it, or NULL when it is malformed. */
static const char *rb_json_skip(const char *at)
{
    char *end;
    at = rb_json_space(at);
    if (*at == '"')
        return rb_json_string(at, NULL, 0);
    if (*at == '{' || *at == '[') {
        char close = *at == '{' ? '}' : ']';
        at = rb_json_space(at + 1);
        if (*at == close)
            return at + 1;
        for (;;) {
            if (close == '}') {
                if ((at = rb_json_string(rb_json_space(at), NULL, 0)) == NULL)
                    return NULL;
                at = rb_json_space(at);
                if (*at++ != ':')
                    return NULL;
            }
            if ((at = rb_json_skip(at)) == NULL)
                return NULL;
            at = rb_json_space(at);
            if (*at == close)
                return at + 1;
            if (*at++ != ',')
                return NULL;
        }
    }
    if (strncmp(at, "true", 4) == 0 || strncmp(at, "null", 4) == 0)
        return at + 4;
    if (strncmp(at, "false", 5) == 0)
        return at + 5;
    if (*at != '-' && !isdigit((unsigned char)*at))
        return NULL;
    strtod(at, &end);
    return end != at ? end : NULL;
}

/* Loads the file into *text (to be freed) and finds the member key of its top-level object:
   the text of the member's value, or NULL. */
static const char *rb_json_member(const char *path, const char *key, char **text)
{
    const char *at;
    char *name;
    size_t capacity;
    if ((*text = rb_json_load(path)) == NULL)
        return NULL;
    at = rb_json_space(*text);
    capacity = strlen(at);
    if (*at++ != '{' || (name = malloc(capacity)) == NULL)
        return NULL;
    while ((at = rb_json_string(rb_json_space(at), name, capacity)) != NULL) {
        at = rb_json_space(at);
        if (*at++ != ':')
            break;
        at = rb_json_space(at);
        if (strcmp(name, key) == 0) {
            free(name);
            return at;
        }
        if ((at = rb_json_skip(at)) == NULL)
            break;
        at = rb_json_space(at);
        if (*at++ != ',')
            break;
    }
    free(name);
    return NULL;
}

static int rb_json_get_string(const char *path, const char *key, char *output, size_t capacity)
{
    char *text;
    const char *at = rb_json_member(path, key, &text);
    int found = at != NULL && rb_json_string(at, output, capacity) != NULL;
    free(text);
    return found;
}

static int rb_json_get_number(const char *path, const char *key, double *value)
{
    char *text, *end;
    const char *at = rb_json_member(path, key, &text);
    int found = 0;
    if (at != NULL && (*at == '-' || isdigit((unsigned char)*at))) {
        double number = strtod(at, &end);
        if ((found = end != at))
            *value = number;
    }
    free(text);
    return found;
}

static int rb_json_get_boolean(const char *path, const char *key, int *value)
{
    char *text;
    const char *at = rb_json_member(path, key, &text);
    int found = at != NULL && (strncmp(at, "true", 4) == 0 || strncmp(at, "false", 5) == 0);
    if (found)
        *value = *at == 't';
    free(text);
    return found;
}
