/*
 * End-to-end tests for the JSON, hashing, Base64, hex and CRC-32 built-ins. Each builds a Modula-2
 * program with CProgram.Run, runs it in its own temporary folder and compares the whole of its
 * output. Each built-in returns a BOOLEAN success flag and writes its text into a caller buffer of
 * the stated capacity. The tests print that flag, through BOOLEAN_TEXT, to show which inputs are
 * refused.
 */
using Xunit;

namespace Modula2Core.Tests;

public class JsonAndCryptoTests
{
    [Fact]
    public void JsonFilesAreWrittenAndRead()
    {
        // A doubled quote inside a Modula-2 string stands for one quote, so the greeting value is
        // say "hi". JSON_WRITE_STRING_FILE stores it escaped in a compact object. JSON_GET_STRING
        // returns it unescaped, and JSON_READ_FILE returns the raw file text.
        const string source = """"
            MODULE Store;
            IMPORT InOut, RealInOut;
            TYPE Buffer = ARRAY [0..127] OF CHAR;
            VAR text: Buffer; ok, flag: BOOLEAN; number: REAL;
            BEGIN
              ok := JSON_WRITE_STRING_FILE("name.json", "greeting", "say ""hi""");
              ok := JSON_GET_STRING("name.json", "greeting", text, 128); InOut.WriteString(text); InOut.WriteLn;
              ok := JSON_READ_FILE("name.json", text, 128); InOut.WriteString(text); InOut.WriteLn;
              ok := JSON_WRITE_FILE("data.json", "{""nested"": {""list"": [1, ""x"", {""y"": null}]}, ""count"": 2.5e1, ""ready"": true}");
              ok := JSON_GET_NUMBER("data.json", "count", number); RealInOut.WriteReal(number, 6);
              ok := JSON_GET_BOOLEAN("data.json", "ready", flag); InOut.WriteString(BOOLEAN_TEXT(flag));
              InOut.WriteString(BOOLEAN_TEXT(JSON_GET_NUMBER("data.json", "missing", number))); InOut.WriteLn;
              ok := JSON_ENCODE_STRING("a""b", text, 128); InOut.WriteString(text); InOut.WriteLn
            END Store.
            """";

        // 2.5e1 prints as 25 because WriteReal drops trailing zeros. A missing key yields FALSE.
        // JSON_ENCODE_STRING adds the surrounding quotes and escapes the inner quote.
        Assert.Equal("say \"hi\"\n{\"greeting\":\"say \\\"hi\\\"\"}\n25TRUEFALSE\n\"a\\\"b\"\n", CProgram.Run(source));
    }

    [Fact]
    public void DigestsEncodingsAndChecksumAreComputed()
    {
        // Base64 decoding reads the text just encoded, so the second line checks the round trip
        // and the returned byte count of 7.
        const string source = """"
            MODULE Digests;
            IMPORT InOut;
            TYPE Buffer = ARRAY [0..127] OF CHAR;
            VAR text, bytes: Buffer; ok: BOOLEAN; length: INTEGER; crc: CARDINAL;
            BEGIN
              ok := CRYPTO_SHA1("abc", 3, text, 128); InOut.WriteString(text); InOut.WriteLn;
              ok := CRYPTO_SHA224("abc", 3, text, 128); InOut.WriteString(text); InOut.WriteLn;
              ok := CRYPTO_SHA256("abc", 3, text, 128); InOut.WriteString(text); InOut.WriteLn;
              ok := CRYPTO_BASE64_ENCODE("hello!?", 7, text, 128); InOut.WriteString(text);
              ok := CRYPTO_BASE64_DECODE(text, bytes, 128, length); InOut.WriteString(bytes); InOut.WriteInt(length, 2); InOut.WriteLn;
              ok := CRYPTO_HEX_ENCODE("Hi!", 3, text, 128); InOut.WriteString(text);
              ok := CRYPTO_HEX_DECODE("4A6b", bytes, 128, length); InOut.WriteString(bytes); InOut.WriteInt(length, 2); InOut.WriteLn;
              crc := CRYPTO_CRC32("123456789", 9); ok := FORMAT_UINT64(crc, text, 128); InOut.WriteString(text); InOut.WriteLn
            END Digests.
            """";

        // Seven input bytes leave one byte after two full groups of three, hence the two padding
        // characters. "Hi!" is the bytes 0x48 0x69 0x21, giving 486921. The mixed-case "4A6b"
        // decodes to "Jk", so either case of hex digit is accepted.
        Assert.Equal("""
            a9993e364706816aba3e25717850c26c9cd0d89d
            23097d223405d8228642a477bda255b32aadbce4bda0b3f7e36c9da7
            ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad
            aGVsbG8hPw==hello!? 7
            486921Jk 2
            3421780262

            """.ReplaceLineEndings("\n"), CProgram.Run(source));
    }

    [Fact]
    public void EncodingsRefuseInvalidTextAndLongInputIsPadded()
    {
        // Each refusal has its own reason. "YWJ" is not a multiple of four characters long, "YW=j"
        // has padding before the end, and "Y!Jj" contains a character outside the alphabet. "YWJj"
        // decodes to three bytes, which leaves no room in a capacity of 3 for the terminator. "6g"
        // has a non-hex digit and "616" an odd length. The 64 hex digits of SHA-256 need a
        // capacity of 65.
        const string source = """"
            MODULE Refusals;
            IMPORT InOut;
            TYPE Buffer = ARRAY [0..127] OF CHAR;
            VAR text: Buffer; length: INTEGER; ok: BOOLEAN;
            BEGIN
              InOut.WriteString(BOOLEAN_TEXT(CRYPTO_BASE64_DECODE("YWJ", text, 128, length)));
              InOut.WriteString(BOOLEAN_TEXT(CRYPTO_BASE64_DECODE("YW=j", text, 128, length)));
              InOut.WriteString(BOOLEAN_TEXT(CRYPTO_BASE64_DECODE("Y!Jj", text, 128, length)));
              InOut.WriteString(BOOLEAN_TEXT(CRYPTO_BASE64_DECODE("YWJj", text, 3, length)));
              InOut.WriteString(BOOLEAN_TEXT(CRYPTO_HEX_DECODE("6g", text, 128, length)));
              InOut.WriteString(BOOLEAN_TEXT(CRYPTO_HEX_DECODE("616", text, 128, length)));
              InOut.WriteString(BOOLEAN_TEXT(CRYPTO_SHA256("abc", 3, text, 64))); InOut.WriteLn;
              ok := CRYPTO_SHA1("abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq", 56, text, 128); InOut.WriteString(text); InOut.WriteLn;
              ok := CRYPTO_SHA256("abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq", 56, text, 128); InOut.WriteString(text); InOut.WriteLn
            END Refusals.
            """";

        // The 56-byte message leaves fewer than the 9 bytes that the end marker and 64-bit length
        // need in its 64-byte block. Padding therefore adds a second block, and these digests
        // exercise that path.
        Assert.Equal("""
            FALSEFALSEFALSEFALSEFALSEFALSEFALSE
            84983e441c3bd26ebaae4aa1f95129e5e54670f1
            248d6a61d20638b8e5c026930c3e6039a33ce45964ff2167f6ecedd419db06c1

            """.ReplaceLineEndings("\n"), CProgram.Run(source));
    }

    [Fact]
    public void JsonStringsAreUnescapedAndRefusedWhenMalformed()
    {
        const string source = """"
            MODULE Escapes;
            IMPORT InOut;
            TYPE Buffer = ARRAY [0..63] OF CHAR; Tiny = ARRAY [0..3] OF CHAR;
            VAR text: Buffer; short: Tiny; ok: BOOLEAN;
            BEGIN
              ok := JSON_WRITE_FILE("escapes.json", "{""skip"": ""\\ }]"", ""text"": ""a\tb\u00e9\ud83d\ude00\/"", ""lone"": ""\udc00"", ""count"": 3}");
              ok := JSON_GET_STRING("escapes.json", "text", text, 64); InOut.WriteString(text); InOut.WriteLn;
              InOut.WriteString(BOOLEAN_TEXT(JSON_GET_STRING("escapes.json", "text", short, 4)));
              InOut.WriteString(BOOLEAN_TEXT(JSON_GET_STRING("escapes.json", "lone", text, 64)));
              InOut.WriteString(BOOLEAN_TEXT(JSON_GET_STRING("escapes.json", "count", text, 64)));
              InOut.WriteString(BOOLEAN_TEXT(JSON_READ_FILE("absent.json", text, 64)));
              InOut.WriteString(BOOLEAN_TEXT(JSON_READ_FILE("escapes.json", short, 4)));
              ok := JSON_ENCODE_STRING("tab	end", text, 64); InOut.WriteString(text); InOut.WriteLn
            END Escapes.
            """";

        // "text" decodes to tab, é, one emoji from the surrogate pair, and /. The FALSE results
        // come, in order, from a 4-byte buffer too small for the decoded text, an unpaired low
        // surrogate, a number where a string is asked for, a missing file, and a file too large
        // for 4 bytes. A literal tab is encoded as \t.
        Assert.Equal("a\tbé😀/\nFALSEFALSEFALSEFALSEFALSE\"tab\\tend\"\n", CProgram.Run(source));
    }
}
