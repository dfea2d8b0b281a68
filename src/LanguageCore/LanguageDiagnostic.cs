/*
 * Carries a diagnostic's message, its line and column, and a severity label.
 */
namespace LanguageCore;

public sealed record LanguageDiagnostic(string Message, int Line, int Column, string Severity);
