/*
 * Declares token categories and an immutable token record that pairs a kind and text with a line
 * and column.
 */
using System;

namespace Modula2Core
{
    enum M2TokenKind
    {
        Identifier,
        Number,
        String,
        Symbol,
        End,
    }

    record M2Token(M2TokenKind Kind, string Text, int Line, int Column);
}
