/*
 * End-to-end tests for the runtime built-ins: arguments, clock, integer-keyed handle maps, seeded
 * random numbers, number parsing and formatting, strings, regular expressions and UTF-8 checks.
 * Each test compiles and runs one Modula-2 program through CProgram.Run and compares its complete
 * output. The test on limits and the UTF-8 test pin down what each built-in returns for input it
 * refuses.
 */
using Xunit;

namespace Modula2Core.Tests;

public class RuntimeTests
{
    [Fact]
    public void ArgumentsAreCountedAndRead()
    {
        // The loop runs from 0 up to ARG_COUNT() inclusive, so it reads one index past the last
        // argument.
        const string source = """
            MODULE Args;
            IMPORT InOut;
            VAR i: INTEGER;
            BEGIN
              InOut.WriteInt(ARG_COUNT(), 0); InOut.WriteLn;
              FOR i := 0 TO ARG_COUNT() DO InOut.WriteString(ARG(i)); InOut.WriteString(";") END;
              InOut.WriteLn
            END Args.
            """;

        // The count of 2 excludes the program name, ARG(0) is the first user argument, and the
        // index past the end yields an empty string, which gives the trailing ";;". "two words" is
        // passed as a single argument.
        Assert.Equal("2\none;two words;;\n", CProgram.Run(source, "", "one", "two words"));
    }

    [Fact]
    public void DateTimeIsFormattedAndNowIsCurrent()
    {
        // The value carries a fraction of .75 seconds, but the format shows whole seconds only.
        const string source = """
            MODULE Clock;
            IMPORT InOut;
            VAR now: REAL;
            BEGIN
              InOut.WriteString(DATETIME_FORMAT_VALUE(1700000000.75, "%Y-%m-%d %H:%M:%S", TRUE)); InOut.WriteLn;
              now := DATETIME_NOW();
              IF now > 1577836800.0 THEN InOut.WriteString("after 2020") END;
              InOut.WriteLn
            END Clock.
            """;

        // The expected text is the UTC reading of those seconds since the Unix epoch, so the
        // result does not depend on the machine's time zone.
        Assert.Equal("2023-11-14 22:13:20\nafter 2020\n", CProgram.Run(source));
    }

    [Fact]
    public void IntegerMapKeepsAddsAndForgetsKeys()
    {
        // Key 3 is set twice, so the second value, 33, replaces the first, and the count stays at
        // 2.
        const string source = """
            MODULE Maps;
            IMPORT InOut;
            VAR map, ok: INTEGER;
            BEGIN
              map := HANDLE_CREATE(HANDLE_INTEGER_INTEGER);
              ok := HANDLE_SET_II(map, 3, 30); ok := HANDLE_SET_II(map, 1, 10); ok := HANDLE_SET_II(map, 3, 33);
              InOut.WriteInt(HANDLE_GET_II(map, 3), 0); InOut.WriteInt(HANDLE_GET_II(map, 1), 3); InOut.WriteInt(HANDLE_COUNT(map), 2);
              InOut.WriteInt(HANDLE_HAS_INTEGER(map, 1), 2); InOut.WriteInt(HANDLE_DELETE_INTEGER(map, 1), 2);
              InOut.WriteInt(HANDLE_HAS_INTEGER(map, 1), 2); InOut.WriteInt(HANDLE_DELETE_INTEGER(map, 1), 2);
              InOut.WriteInt(HANDLE_GET_II(map, 3), 3); InOut.WriteInt(HANDLE_CLEAR(map), 2); InOut.WriteInt(HANDLE_COUNT(map), 2);
              InOut.WriteInt(HANDLE_DESTROY(map), 2); InOut.WriteInt(HANDLE_SET_II(map, 1, 1), 2); InOut.WriteInt(HANDLE_GET_II(map, 3), 2);
              InOut.WriteLn
            END Maps.
            """;

        // In order: 33, then 10 at width 3, then a count of 2. HAS gives 1 and the first DELETE 1;
        // after that HAS and a repeated DELETE both give 0. Key 3 still reads 33. CLEAR returns 1
        // and leaves a count of 0. DESTROY returns 1, and after it both SET and GET on the dead
        // handle return 0.
        Assert.Equal("33 10 2 1 1 0 0 33 1 0 1 0 0\n", CProgram.Run(source));
    }

    [Fact]
    public void RandomSequenceRepeatsForASeedAndStaysInRange()
    {
        // Reseeding with 7 must replay the same two values. The check that they differ guards
        // against a generator stuck on one value.
        const string source = """
            MODULE Dice;
            IMPORT InOut;
            VAR ok, i, value, lowest, highest: INTEGER; first, second: CARDINAL; real: REAL;
            BEGIN
              ok := RANDOM_SEED(7); first := RANDOM_UINT32(); second := RANDOM_UINT32();
              ok := RANDOM_SEED(7);
              IF (RANDOM_UINT32() = first) AND (RANDOM_UINT32() = second) AND (first # second) THEN InOut.WriteString("same") END;
              lowest := 100; highest := -100;
              FOR i := 1 TO 1000 DO
                value := RANDOM_RANGE(-3, 3);
                IF value < lowest THEN lowest := value END;
                IF value > highest THEN highest := value END;
                real := RANDOM_REAL();
                IF (real < 0.0) OR (real >= 1.0) THEN InOut.WriteString("real out of range") END
              END;
              InOut.WriteInt(lowest, 3); InOut.WriteInt(highest, 3); InOut.WriteLn
            END Dice.
            """;

        // Over 1000 draws both -3 and 3 appear, so RANDOM_RANGE includes both bounds. WriteInt
        // pads them to " -3" and "  3".
        Assert.Equal("same -3  3\n", CProgram.Run(source));
    }

    [Fact]
    public void NumbersAndBooleansRoundTrip()
    {
        // The extreme values of INTEGER64 and CARDINAL64 must parse and format back unchanged.
        const string source = """
            MODULE Numbers;
            IMPORT InOut;
            TYPE Text = ARRAY [0..31] OF CHAR;
            VAR big: INTEGER64; huge: CARDINAL64; real: REAL; flag, ok: BOOLEAN; buffer: Text;
            BEGIN
              ok := PARSE_INT64("-9223372036854775808", big); ok := FORMAT_INT64(big, buffer, 32); InOut.WriteString(buffer); InOut.WriteLn;
              ok := PARSE_UINT64("18446744073709551615", huge); ok := FORMAT_UINT64(huge, buffer, 32); InOut.WriteString(buffer); InOut.WriteLn;
              ok := PARSE_REAL("2.5e1", real); ok := FORMAT_REAL(real / 3.0, 3, buffer, 32); InOut.WriteString(buffer); InOut.WriteLn;
              ok := PARSE_BOOLEAN("true", flag); InOut.WriteString(BOOLEAN_TEXT(flag)); InOut.WriteLn;
              ok := PARSE_INT64("12abc", big); InOut.WriteString(BOOLEAN_TEXT(ok));
              ok := FORMAT_INT64(big, buffer, 32); InOut.WriteString(buffer); InOut.WriteLn
            END Numbers.
            """;

        // 25 / 3 with 3 digits gives 8.333. The failed parse of "12abc" returns FALSE and leaves
        // big holding its earlier value, which is printed again.
        Assert.Equal("-9223372036854775808\n18446744073709551615\n8.333\nTRUE\nFALSE-9223372036854775808\n", CProgram.Run(source));
    }

    [Fact]
    public void TextIsCopiedJoinedComparedAndMatched()
    {
        // STRING_CONCAT is given line as both the destination and the first source, so appending
        // in place must work.
        const string source = """
            MODULE Texts;
            IMPORT InOut;
            TYPE TextLine = ARRAY [0..63] OF CHAR;
            VAR line, other: TextLine; ok: BOOLEAN;
            BEGIN
              ok := STRING_COPY(line, 64, "Hello");
              ok := STRING_CONCAT(line, 64, line, ", world");
              ok := STRING_CONCAT(line, 64, line, "!");
              InOut.WriteString(line); InOut.WriteInt(STRING_LENGTH(line), 3); InOut.WriteInt(STRING_LENGTH("café"), 2); InOut.WriteLn;
              ok := STRING_COPY(other, 64, line);
              InOut.WriteString(BOOLEAN_TEXT(STRING_EQUALS(line, other))); InOut.WriteString(BOOLEAN_TEXT(STRING_EQUALS(line, "Hello")));
              InOut.WriteString(BOOLEAN_TEXT(STRING_UTF8_VALID("café"))); InOut.WriteLn;
              InOut.WriteString(BOOLEAN_TEXT(REGEX_MATCH("abc123", "[a-z]+[0-9]+")));
              InOut.WriteString(BOOLEAN_TEXT(REGEX_MATCH("abc123x", "[a-z]+[0-9]+")));
              InOut.WriteString(BOOLEAN_TEXT(REGEX_SEARCH("abc123x", "[0-9]+")));
              InOut.WriteString(BOOLEAN_TEXT(REGEX_SEARCH("abc", "(")));
              InOut.WriteLn
            END Texts.
            """;

        // STRING_LENGTH counts bytes, so the two-byte é makes "café" 5. REGEX_MATCH requires the
        // whole text to match, so the trailing x fails, while REGEX_SEARCH accepts a match
        // anywhere. The invalid pattern "(" yields FALSE instead of stopping the program.
        Assert.Equal("Hello, world! 13 5\nTRUEFALSETRUE\nTRUEFALSETRUEFALSE\n", CProgram.Run(source));
    }

    [Fact]
    public void RuntimeRefusesWhatDoesNotFitOrIsOutOfRange()
    {
        // Small holds 4 chars, so 3 characters plus the terminator fit.
        const string source = """
            MODULE Limits;
            IMPORT InOut;
            TYPE Short = ARRAY [0..3] OF CHAR;
            VAR small: Short; big: INTEGER64; huge: CARDINAL64; flag: BOOLEAN; ok: BOOLEAN;
            BEGIN
              ok := STRING_COPY(small, 4, "abcdef"); InOut.WriteString(BOOLEAN_TEXT(ok)); InOut.WriteString(small); InOut.WriteLn;
              ok := STRING_CONCAT(small, 4, "ab", "cd"); InOut.WriteString(BOOLEAN_TEXT(ok)); InOut.WriteString(small); InOut.WriteLn;
              ok := FORMAT_INT64(12345, small, 4); InOut.WriteString(BOOLEAN_TEXT(ok)); InOut.WriteLn;
              InOut.WriteString(BOOLEAN_TEXT(PARSE_INT64("9223372036854775808", big)));
              InOut.WriteString(BOOLEAN_TEXT(PARSE_INT64(" 1", big)));
              InOut.WriteString(BOOLEAN_TEXT(PARSE_UINT64("18446744073709551616", huge)));
              InOut.WriteString(BOOLEAN_TEXT(PARSE_UINT64("-1", huge)));
              InOut.WriteString(BOOLEAN_TEXT(PARSE_BOOLEAN("yes", flag))); InOut.WriteLn;
              InOut.WriteInt(RANDOM_RANGE(5, 1), 0); InOut.WriteInt(HANDLE_CREATE(3), 2); InOut.WriteInt(HANDLE_COUNT(99), 2); InOut.WriteLn
            END Limits.
            """;

        // A copy or join that does not fit returns FALSE yet leaves the first 3 characters
        // written. PARSE_INT64 and PARSE_UINT64 refuse values one past their maximum, a leading
        // space and a minus sign. PARSE_BOOLEAN refuses "yes". RANDOM_RANGE with reversed bounds
        // (5, 1) returns 5. An unknown map kind (3) and an unknown handle (99) both give 0.
        Assert.Equal("FALSEabc\nFALSEabc\nFALSE\nFALSEFALSEFALSEFALSEFALSE\n5 0 0\n", CProgram.Run(source));
    }

    [Fact]
    public void Utf8ValidityRejectsMalformedSequences()
    {
        // Each ReadString takes one input line, so each of the six lines is checked on its own.
        const string source = """
            MODULE Utf8;
            IMPORT InOut;
            TYPE TextLine = ARRAY [0..15] OF CHAR;
            VAR line: TextLine; i: INTEGER;
            BEGIN
              FOR i := 1 TO 6 DO InOut.ReadString(line); InOut.WriteString(BOOLEAN_TEXT(STRING_UTF8_VALID(line))); InOut.WriteString(" ") END
            END Utf8.
            """;
        // U+10FFFF and U+1F600, then an overlong '/', a surrogate, a value above U+10FFFF and a cut sequence, as bytes.
        const string input = "\u00f4\u008f\u00bf\u00bf\u00f0\u009f\u0098\u0080\n\u00c0\u00af\n\u00ed\u00a0\u0080\n\u00f4\u0090\u0080\u0080\n\u00e2\u0082\nok\n";

        // Only the first line, which holds the two largest valid sequences, and the plain "ok" are
        // valid UTF-8.
        Assert.Equal("TRUE FALSE FALSE FALSE FALSE TRUE ", CProgram.Run(source, input));
    }
}
