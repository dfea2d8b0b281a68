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

static int rb_handle_has_integer(int handle, int key)
{
    rb_map *map = rb_handle_map(handle);
    size_t index;
    if (map == NULL)
        return 0;
    index = rb_handle_find(map, key);
    return index < map->count && map->entries[index].key == key;
}

static int rb_handle_get_ii(int handle, int key)
{
    return rb_handle_has_integer(handle, key) ? rb_handle_map(handle)->entries[rb_handle_find(rb_handle_map(handle), key)].value : 0;
}

static int rb_handle_delete_integer(int handle, int key)
{
    rb_map *map = rb_handle_map(handle);
    size_t index;
    if (!rb_handle_has_integer(handle, key))
        return 0;
    index = rb_handle_find(map, key);
    memmove(map->entries + index, map->entries + index + 1, (map->count - index - 1) * sizeof *map->entries);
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
