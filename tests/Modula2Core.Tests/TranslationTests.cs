/*
 * Tests of translation and error reporting. The first three compile programs through CProgram.Run
 * and check what declarations, control flow, console input and output and MathLib0 compute. The
 * others check the LanguageSyntaxException thrown by Modula2Compiler.CompileToC, whose message and
 * 1-based line and column point at the offending token. The last runs the command-line M2ToC tool
 * and checks its exit code and its output streams.
 */
using LanguageCore;
using Xunit;

namespace Modula2Core.Tests;

public class TranslationTests
{
    [Fact]
    public void DeclarationsAndStatementsComputeTheirValues()
    {
        // Fill stores i*i, so v holds 0, 1, 4, 9, 16. Stepping by -2 from 4 sums v[4]+v[2]+v[0] =
        // 20. No case label matches Blue, so the ELSE branch runs.
        const string source = """
            MODULE Shapes;
            IMPORT InOut;
            CONST Limit = 4;
            TYPE Color = (Red, Green, Blue);
                 Vector = ARRAY [0..4] OF INTEGER;
                 Point = RECORD x, y: INTEGER; END;
                 Small = 1..9;
                 Number = INTEGER;
            VAR c: Color; v: Vector; p: Point; s: Small; n: Number; i, total: INTEGER;
            PROCEDURE Fill;
            BEGIN
              FOR i := 0 TO Limit DO v[i] := i * i END
            END Fill;
            BEGIN
              Fill;
              total := 0;
              FOR i := Limit TO 0 BY -2 DO total := total + v[i] END;
              InOut.WriteInt(total, 0); InOut.WriteLn;
              p.x := 3; p.y := p.x * 2;
              InOut.WriteInt(p.x + p.y, 0); InOut.WriteLn;
              s := 5;
              IF s < 3 THEN InOut.WriteString("low") ELSIF s < 7 THEN InOut.WriteString("mid") ELSE InOut.WriteString("high") END;
              InOut.WriteLn;
              c := Blue;
              CASE c OF Red: InOut.WriteString("red") | Green: InOut.WriteString("green") ELSE InOut.WriteString("other") END;
              InOut.WriteLn;
              n := 1;
              WHILE n < 100 DO n := n * 3 END;
              i := 0;
              REPEAT i := i + 1 UNTIL i * i > 50;
              InOut.WriteInt(n, 0); InOut.WriteInt(i, 3); InOut.WriteLn;
              LOOP n := n - 100; EXIT WHEN n < 0 END;
              InOut.WriteInt(n MOD 10, 0); InOut.WriteLn;
              i := 0;
              LOOP i := i + 1; CASE i OF 4: EXIT ELSE END; EXIT WHEN i > 9 END;
              IF i <> n THEN InOut.WriteInt(i, 0) END; InOut.WriteLn
            END Shapes.
            """;

        // n triples from 1 to 243, and the REPEAT ends at i=8 because 64 > 50. The LOOP takes 243
        // down to -57, and -57 MOD 10 prints -7, keeping the dividend's sign. An EXIT inside CASE
        // leaves the enclosing LOOP at i=4, which differs from n and so is printed.
        Assert.Equal("20\n9\nmid\nother\n243  8\n-7\n4\n", CProgram.Run(source));
    }

    [Fact]
    public void ConsoleReadsAndWrites()
    {
        const string source = """
            MODULE Console;
            IMPORT InOut, RealInOut;
            TYPE Line = ARRAY [0..31] OF CHAR;
            VAR n: INTEGER; r: REAL; name: Line;
            BEGIN
              InOut.ReadInt(n); RealInOut.ReadReal(r); InOut.ReadString(name);
              InOut.WriteString("["); InOut.WriteInt(n * 2, 5); InOut.WriteString("]"); InOut.WriteLn;
              RealInOut.WriteReal(r * 10.0 / 3.0, 3); InOut.WriteLn;
              RealInOut.WriteReal(r); InOut.WriteLn;
              InOut.WriteString(name); InOut.WriteLn
            END Console.
            """;

        // WriteInt with width 5 pads 42 to "   42". WriteReal with 3 digits gives 0.333; without a
        // digit count it prints 17 significant digits. ReadString keeps the space inside the line.
        Assert.Equal("[   42]\n0.333\n0.10000000000000001\nAda Lovelace\n", CProgram.Run(source, "21\n0.1\nAda Lovelace\n"));
    }

    [Fact]
    public void MathLib0FunctionsAreComputed()
    {
        const string source = """
            MODULE Maths;
            IMPORT InOut, RealInOut, MathLib0;
            BEGIN
              RealInOut.WriteReal(MathLib0.sqrt(16.0), 6); InOut.WriteLn;
              RealInOut.WriteReal(MathLib0.sin(0.0) + MathLib0.cos(0.0) + MathLib0.tan(0.0), 6); InOut.WriteLn;
              RealInOut.WriteReal(MathLib0.arctan(1.0) * 4.0, 6); InOut.WriteLn;
              RealInOut.WriteReal(MathLib0.exp(1.0), 6); InOut.WriteLn;
              RealInOut.WriteReal(MathLib0.ln(MathLib0.exp(2.0)), 6); InOut.WriteLn;
              RealInOut.WriteReal(MathLib0.log(1000.0), 6); InOut.WriteLn;
              RealInOut.WriteReal(MathLib0.abs(-2.5), 6); InOut.WriteLn
            END Maths.
            """;

        // The digit count is significant digits with trailing zeros dropped, so 16 prints as 4 and
        // pi as 3.14159. log is base 10 (1000 gives 3), while ln is the natural logarithm.
        Assert.Equal("4\n1\n3.14159\n2.71828\n2\n3\n2.5\n", CProgram.Run(source));
    }

    [Fact]
    public void UndeclaredIdentifierIsReportedWhereItStands()
    {
        const string source = "MODULE Bad;\nVAR x: INTEGER;\nBEGIN\n  x := y + 1\nEND Bad.\n";

        LanguageSyntaxException exception = Assert.Throws<LanguageSyntaxException>(() => Modula2Compiler.CompileToC(source));

        // The columns count from 1, so y, after two spaces and "x := ", sits at column 8. The
        // whole diagnostic is compared, including its "Error" field.
        Assert.Equal(new LanguageDiagnostic("Identifier 'y' is not declared.", 4, 8, "Error"), exception.Diagnostic);
        Assert.Equal("Identifier 'y' is not declared.", exception.Message);
    }

    [Theory]
    [InlineData("MODULE M;\nBEGIN\n  InOut.WriteLn\nEND M.", "'InOut' must be listed in IMPORT before it is used.", 3, 3)]
    [InlineData("MODULE M;\nBEGIN\nEND N.", "Module END name does not match MODULE declaration.", 3, 5)]
    [InlineData("MODULE M;\n(* open\nBEGIN\nEND M.", "Unterminated (* comment.", 2, 1)]
    [InlineData("MODULE M;\nIMPORT Strings;\nBEGIN\nEND M.", "Unsupported module 'Strings'. This core maps InOut, RealInOut, and MathLib0 only.", 2, 8)]
    public void ParserErrorsCarryMessageAndPosition(string source, string message, int line, int column)
    {
        // Each case is placed at its token: InOut where it is used, the mismatched END name N, the
        // opening of the unterminated comment, and the unsupported module name.
        LanguageSyntaxException exception = Assert.Throws<LanguageSyntaxException>(() => Modula2Compiler.CompileToC(source));

        Assert.Equal((message, line, column), (exception.Diagnostic.Message, exception.Diagnostic.Line, exception.Diagnostic.Column));
    }

    [Fact]
    public void ExamplePrintsTheCOrTheErrorWithItsPosition()
    {
        // The tool is started as M2ToC.dll through dotnet from the test's build output folder,
        // with the temporary folder as its working directory.
        string folder = Directory.CreateTempSubdirectory("m2c").FullName;
        string example = Path.Combine(AppContext.BaseDirectory, "M2ToC.dll");
        File.WriteAllText(Path.Combine(folder, "good.mod"), "MODULE Good;\nBEGIN\nEND Good.\n");
        File.WriteAllText(Path.Combine(folder, "bad.mod"), "MODULE Bad;\nBEGIN\n  x := 1\nEND Bad.\n");

        (int ExitCode, string Output, string Error) good = CProgram.Start(folder, "dotnet", "", example, "good.mod");
        (int ExitCode, string Output, string Error) bad = CProgram.Start(folder, "dotnet", "", example, "bad.mod");
        // The folder is removed before any assertion, so a failing check still leaves nothing
        // behind.
        Directory.Delete(folder, true);

        Assert.Equal(0, good.ExitCode);
        Assert.StartsWith("int main(void)\n{\n    return 0;\n}\n", good.Output);
        // An undeclared assignment target is reported as a variable, on stderr, as
        // file:line:column: Error: message, with exit code 1.
        Assert.Equal((1, "bad.mod:3:3: Error: Variable 'x' is not declared.\n"), (bad.ExitCode, bad.Error));
    }
}
