/*
 * Test helper that turns Modula-2 source into a running native program. Run writes the C from
 * Modula2Compiler.CompileToC into a fresh temporary folder, builds it with cc linking the math
 * library, runs it with the given standard input and arguments, and returns its standard output.
 * The folder is deleted afterwards even when a step throws. Start is public so tests can inspect
 * non-zero exit codes.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace Modula2Core.Tests;

internal static class CProgram
{
    public static string Run(string source, string input = "", params string[] arguments)
    {
        string folder = Directory.CreateTempSubdirectory("m2c").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "prog.c"), Modula2Compiler.CompileToC(source));
            Execute(folder, "cc", "", "prog.c", "-o", "prog", "-lm");
            return Execute(folder, Path.Combine(folder, "prog"), input, arguments).Output;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    public static (int ExitCode, string Output, string Error) Start(string folder, string program, string input, params string[] arguments)
    {
        ProcessStartInfo start = new(program, arguments)
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Encoding.Latin1,
        };
        using Process process = Process.Start(start)!;
        // Standard error is drained in the background while stdin is written and stdout is read,
        // so a child that fills one pipe cannot block the other. Closing stdin gives the program
        // end of input. Latin1 turns each char up to U+00FF into exactly one byte, which lets
        // tests feed raw bytes.
        Task<string> error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    private static (int ExitCode, string Output, string Error) Execute(string folder, string program, string input, params string[] arguments)
    {
        (int ExitCode, string Output, string Error) result = Start(folder, program, input, arguments);
        // Both the compiler and the compiled program must exit with zero; otherwise stderr becomes
        // the failure message.
        Assert.True(result.ExitCode == 0, $"{program} exited with {result.ExitCode}: {result.Error}");
        return result;
    }
}
