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
}
