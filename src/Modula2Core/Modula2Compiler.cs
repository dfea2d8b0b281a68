/*
 * Compiles source text to C by appending an embedded C runtime after the parser's generated code.
 */
namespace Modula2Core;

public static class Modula2Compiler
{
    /// <summary>
    /// The runtime is read once, when the class first initializes.
    /// </summary>
    private static readonly string Runtime =
        new StreamReader(typeof(Modula2Compiler).Assembly.GetManifestResourceStream("rb_runtime.c")!).ReadToEnd();

    public static string CompileToC(string source) => new ModulaParser(source).Generate() + Runtime;
}
