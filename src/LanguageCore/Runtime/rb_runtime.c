/* Runtime of the Modula-2 translator: the rb_* functions that the emitted C calls. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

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
