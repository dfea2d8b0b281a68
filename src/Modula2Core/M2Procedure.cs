/*
 * Holds a procedure's name and its body, both kept as text.
 */
namespace Modula2Core;

internal sealed record M2Procedure(string Name, string Body);
