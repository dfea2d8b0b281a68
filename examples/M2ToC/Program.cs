/*
 * Compiles the file named by the first argument to C and prints it; syntax errors go to standard
 * error, exit code 1.
 */
using LanguageCore;
using Modula2Core;

string path = args[0];
try
{
    Console.Write(Modula2Compiler.CompileToC(File.ReadAllText(path)));
    return 0;
}
catch (LanguageSyntaxException exception)
{
    LanguageDiagnostic diagnostic = exception.Diagnostic;
    Console.Error.WriteLine($"{path}:{diagnostic.Line}:{diagnostic.Column}: {diagnostic.Severity}: {diagnostic.Message}");
    return 1;
}
