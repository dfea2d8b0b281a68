/*
 * Holds a variable's name, C type, array flag, and an element type that may be null.
 */
namespace Modula2Core;

internal sealed record M2Variable(string Name, string CType, bool IsArray, string? ElementType);
