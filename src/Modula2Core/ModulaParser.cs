/*
 * Translates a small Modula-2 subset into one C source text. The constructor lexes the whole input
 * into a token list, and Generate then walks those tokens once by recursive descent. Declarations
 * fill symbol tables and per-section line lists, and statements and expressions are emitted
 * straight into string builders as C text, with no syntax tree in between. Flags and a prototype
 * set collected during parsing decide which includes and runtime prototypes Generate writes ahead
 * of the typedefs, defines, globals, procedures and main. Every error throws a
 * LanguageSyntaxException with the offending token's line and column, so translation stops at the
 * first problem.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace Modula2Core;

/// <summary>
/// One instance handles one source text. No state is reset, so Generate is meant to be called once
/// after construction, and a second call would resume from the final token position.
/// </summary>
internal sealed class ModulaParser
{
    /// <summary>
    /// Filled once by Lex, and always ends with an End token that Current and Peek clamp to.
    /// </summary>
    private readonly List<M2Token> _tokens;
    /// <summary>
    /// Keys in every table are Normalize output, so lookups are effectively by lowercased name.
    /// </summary>
    private readonly Dictionary<string, M2Variable> _variables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a normalized type name to the C type text used where it is referenced. For records,
    /// arrays, enumerations and aliases that is the typedef name itself; for subranges it is
    /// int32_t.
    /// </summary>
    private readonly Dictionary<string, string> _types = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the literal text of each constant; ParseCaseLabel reads it to accept only
    /// integer-valued constants as CASE labels.
    /// </summary>
    private readonly Dictionary<string, string> _constants = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A procedure is added only after its whole body is parsed. Calls are therefore checked later
    /// against this table, through _pendingCalls.
    /// </summary>
    private readonly Dictionary<string, M2Procedure> _procedures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each enumeration member's normalized name to its C enumerator. All enumeration types
    /// share this one table, so the same member name in two types is rejected.
    /// </summary>
    private readonly Dictionary<string, string> _enumValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names of declared array types. ParseVariables copies membership into M2Variable.IsArray, and
    /// the text and buffer readers rely on that flag.
    /// </summary>
    private readonly HashSet<string> _arrayTypes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Element C type per array type. A value of "char" is what marks a variable as usable text or
    /// buffer storage.
    /// </summary>
    private readonly Dictionary<string, string> _arrayElementTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _imports = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Generated C lines for each output section, written by Generate in the order types,
    /// constants, variables, then runtime globals.
    /// </summary>
    private readonly List<string> _typeC = [];
    private readonly List<string> _constantC = [];
    private readonly List<string> _variableC = [];
    /// <summary>
    /// File-scope globals created for the comma expressions of JSON value reads and decode calls,
    /// one numbered pair per call site.
    /// </summary>
    private readonly List<string> _runtimeGlobals = [];
    /// <summary>
    /// A set, so each prototype is added once however often its intrinsic is used. Generate sorts
    /// these ordinally so the output order does not depend on the order of use.
    /// </summary>
    private readonly HashSet<string> _runtimePrototypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Call-site tokens checked only after the whole module is parsed. This lets a procedure call
    /// itself or call one declared later.
    /// </summary>
    private readonly List<M2Token> _pendingCalls = [];
    private readonly StringBuilder _mainBody = new();
    private string _moduleName = "program";
    private int _position;
    /// <summary>
    /// Shared counter for FOR limit and step names, input temporaries, hidden globals and EXIT
    /// labels. It only increases, so every generated name within one output is unique.
    /// </summary>
    private int _temporary;
    /// <summary>
    /// Count of loops currently open around the statement being parsed; EXIT is rejected while it
    /// is zero.
    /// </summary>
    private int _loopDepth;
    /// <summary>
    /// Label number of the innermost loop that has already used EXIT, or 0. Each loop saves the
    /// outer value, resets this to 0 for its body, and hands the saved value to EmitExitLabel.
    /// </summary>
    private int _exitLabel;
    /// <summary>
    /// Each of these flags adds an include or a group of runtime prototypes in Generate. A flag is
    /// set when the matching call is emitted.
    /// </summary>
    private bool _needsIo;
    private bool _needsIoWriteText;
    private bool _needsIoWriteInteger;
    private bool _needsIoWriteReal;
    private bool _needsIoNewline;
    private bool _needsIoReadLine;
    private bool _needsIoReadNumber;
    private bool _needsMath;
    private bool _needsArgs;
    private bool _needsDateTime;
    private bool _needsStdint;
    /// <summary>
    /// Name of the procedure whose body is being parsed, or null while parsing the main block.
    /// </summary>
    private string? _currentProcedure;

    public ModulaParser(string source)
    {
        // Lexing runs eagerly, so lexical errors such as an unterminated string are thrown by the
        // constructor.
        _tokens = Lex(source);
    }

    /// <summary>
    /// Parses the module header, the declaration sections and the main block, verifies deferred
    /// calls, and then assembles the complete C text from the collected pieces.
    /// </summary>
    public string Generate()
    {
        Expect("MODULE");
        _moduleName = ExpectIdentifier().Text;
        Expect(";");
        if (Match("IMPORT"))
        {
            do
            {
                M2Token import = ExpectIdentifier();
                // The module name must match exactly, including case, since these three are the
                // only modules with mappings.
                if (import.Text is not ("InOut" or "RealInOut" or "MathLib0"))
                    Error(import, $"Unsupported module '{import.Text}'. This core maps InOut, RealInOut, and MathLib0 only.");
                _imports.Add(import.Text);
            } while (Match(","));
            Expect(";");
        }

        while (Is("CONST")) ParseConstants();
        while (Is("TYPE")) ParseTypes();
        while (Is("VAR")) ParseVariables();
        while (Is("PROCEDURE")) ParseProcedure();

        // Declaration sections are accepted only in the order CONST, TYPE, VAR, PROCEDURE. Once a
        // later section has been read, an earlier keyword is no longer looked for, and BEGIN is
        // then expected.
        Expect("BEGIN");
        EmitBlock(_mainBody, "END");
        Expect("END");
        // The closing name is compared case-insensitively with the MODULE name, and it may be
        // followed by either '.' or ';'.
        M2Token end = ExpectIdentifier();
        if (!end.Text.Equals(_moduleName, StringComparison.OrdinalIgnoreCase))
            Error(end, "Module END name does not match MODULE declaration.");
        if (!Match(".") && !Match(";"))
            Error(Current, "Expected '.' after the module END name.");
        // Nothing may follow the module; any token other than End is reported as trailing syntax.
        ExpectEnd();

        // This is the deferred check for _pendingCalls. At this point every procedure has been
        // registered, whatever its position in the source.
        foreach (M2Token call in _pendingCalls)
        {
            if (!_procedures.ContainsKey(Normalize(call.Text)))
                Error(call, $"Procedure '{call.Text}' is not declared.");
        }

        StringBuilder output = new();
        // stdint.h is needed when any fixed-width type was used, including through a runtime
        // prototype that returns uint32_t.
        if (_needsStdint || _runtimePrototypes.Any(value => value.StartsWith("uint32_t ", StringComparison.Ordinal))) output.AppendLine("#include <stdint.h>");
        // stddef.h supplies size_t. It is used by the console read prototype, several intrinsic
        // prototypes and the hidden size_t globals.
        if (_needsIo || _runtimePrototypes.Count > 0 || _runtimeGlobals.Any(value => value.StartsWith("size_t ", StringComparison.Ordinal))) output.AppendLine("#include <stddef.h>");
        if (_needsIoWriteText) output.AppendLine("static void rb_console_write_text(const char *text);");
        if (_needsIoWriteInteger) output.AppendLine("static void rb_console_write_integer(int value, int width);");
        if (_needsIoWriteReal) output.AppendLine("static void rb_console_write_real(double value, int precision);");
        if (_needsIoNewline) output.AppendLine("static void rb_console_newline(void);");
        if (_needsIoReadLine) output.AppendLine("static int rb_console_read_line(char *buffer, size_t capacity);");
        if (_needsIoReadNumber) output.AppendLine("static int rb_console_read_number(double *value);");
        if (_needsArgs) output.AppendLine("static int rb_args_count(void);\nstatic const char *rb_args_get(int index);");
        if (_needsDateTime) output.AppendLine("static double rb_datetime_now(void);");
        if (_needsMath) output.AppendLine("static double rb_math_sqrt(double value);\nstatic double rb_math_sin(double value);\nstatic double rb_math_cos(double value);\nstatic double rb_math_tan(double value);\nstatic double rb_math_atan(double value);\nstatic double rb_math_exp(double value);\nstatic double rb_math_ln(double value);\nstatic double rb_math_log10(double value);\nstatic double rb_math_abs(double value);");
        // Runtime prototypes are stored without storage class; "static" is prefixed here, as it is
        // for the fixed I/O and math prototypes above.
        foreach (string prototype in _runtimePrototypes.OrderBy(value => value, StringComparer.Ordinal)) output.AppendLine("static " + prototype);
        if (_needsIo || _needsStdint || _needsMath || _needsArgs || _needsDateTime || _runtimePrototypes.Count > 0) output.AppendLine();
        foreach (string declaration in _typeC) output.AppendLine(declaration);
        if (_typeC.Count > 0) output.AppendLine();
        foreach (string declaration in _constantC) output.AppendLine(declaration);
        if (_constantC.Count > 0) output.AppendLine();
        foreach (string declaration in _variableC) output.AppendLine(declaration);
        if (_variableC.Count > 0) output.AppendLine();
        foreach (string declaration in _runtimeGlobals) output.AppendLine(declaration);
        if (_runtimeGlobals.Count > 0) output.AppendLine();
        // Every procedure is declared before any body is written, so bodies may call each other in
        // any order in the C output.
        foreach (M2Procedure procedure in _procedures.Values)
            output.Append("static void ").Append(procedure.Name).AppendLine("(void);");
        if (_procedures.Count > 0) output.AppendLine();
        foreach (M2Procedure procedure in _procedures.Values)
            output.Append("static void ").Append(procedure.Name).AppendLine("(void)").AppendLine("{")
                .Append(procedure.Body).AppendLine("}").AppendLine();
        // Main holds the translated module body and always ends by returning 0.
        output.AppendLine("int main(void)").AppendLine("{").Append(_mainBody).AppendLine("    return 0;").AppendLine("}");
        // AppendLine may write CRLF. Folding every line end to LF first and then to
        // Environment.NewLine gives one consistent line ending across the whole output.
        return output.ToString().Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\n", Environment.NewLine, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads name = literal; pairs, each becoming a parenthesized #define. For example, CONST Max =
    /// 10; yields #define m2_max (10).
    /// </summary>
    private void ParseConstants()
    {
        Expect("CONST");
        // The lexer returns keywords as identifiers, so the section keywords that can follow must
        // be excluded explicitly to end the loop.
        while (IsIdentifier() && !Is("TYPE") && !Is("VAR") && !Is("PROCEDURE") && !Is("BEGIN"))
        {
            M2Token name = ExpectIdentifier();
            Expect("=");
            // Exactly one token is taken. A signed value such as -1 begins with a symbol token and
            // is therefore rejected by the switch.
            M2Token literal = Take();
            string value = literal.Kind switch
            {
                M2TokenKind.Number or M2TokenKind.String => literal.Text,
                M2TokenKind.Identifier when IsWord(literal, "TRUE") => "1",
                M2TokenKind.Identifier when IsWord(literal, "FALSE") => "0",
                _ => throw Syntax(literal, "Constants in this subset must be numeric, string, or boolean literals.")
            };
            Expect(";");
            string safe = Normalize(name.Text);
            // Constants may not reuse a constant, type or variable name already seen. Because
            // sections come in order, only earlier constants can clash here.
            if (_constants.ContainsKey(safe) || _types.ContainsKey(safe) || _variables.ContainsKey(safe))
                Error(name, $"'{name.Text}' is already declared.");
            _constants.Add(safe, value);
            _constantC.Add($"#define {safe} ({value})");
        }
    }

    /// <summary>
    /// Handles five right-hand forms, chosen by the first token: RECORD, ARRAY, a parenthesized
    /// enumeration, a numeric subrange, or an alias of another type.
    /// </summary>
    private void ParseTypes()
    {
        Expect("TYPE");
        while (IsIdentifier() && !Is("VAR") && !Is("PROCEDURE") && !Is("BEGIN"))
        {
            M2Token name = ExpectIdentifier();
            string safe = Normalize(name.Text);
            Expect("=");
            if (_types.ContainsKey(safe) || _constants.ContainsKey(safe))
                Error(name, $"'{name.Text}' is already declared.");

            if (Match("RECORD"))
            {
                // Builds a single-line typedef. For example, RECORD x, y: INTEGER; END gives
                // typedef struct m2_p { int32_t m2_x; int32_t m2_y; } m2_p; for a type P.
                string declaration = $"typedef struct {safe} {{";
                bool sawField = false;
                while (!Is("END"))
                {
                    List<string> fields = [];
                    // A field group such as "x, y" shares one type, and each name gets its own
                    // member declaration.
                    do { fields.Add(Normalize(ExpectIdentifier().Text)); } while (Match(","));
                    Expect(":");
                    string type = ParseTypeReference(name);
                    foreach (string field in fields) declaration += $" {type} {field};";
                    Expect(";");
                    sawField = true;
                }
                Expect("END");
                Expect(";");
                // Emptiness is checked after END has been consumed, so the error still points at
                // the type name.
                if (!sawField) Error(name, "Empty RECORD types are not supported.");
                declaration += $" }} {safe};";
                _typeC.Add(declaration);
                _types.Add(safe, safe);
            }
            else if (Match("ARRAY"))
            {
                Expect("[");
                // Both bounds must be plain integer literals; named constants are not accepted
                // here.
                int lower = ParseIntegerConstant("array lower bound");
                Expect("..");
                int upper = ParseIntegerConstant("array upper bound");
                Expect("]");
                Expect("OF");
                string element = ParseTypeReference(name);
                Expect(";");
                // The lower bound must be zero because index expressions are emitted into C
                // unchanged. For [0..9], length is 9 - 0 + 1 = 10.
                if (lower != 0) Error(name, "Non-zero array lower bounds are outside this subset; declare arrays from zero.");
                // The subtraction is done in long so extreme int bounds cannot overflow before the
                // range check.
                long length = (long)upper - lower + 1;
                if (length is < 1 or > 1000000) Error(name, "Array bounds must define between 1 and 1000000 elements.");
                _typeC.Add($"typedef {element} {safe}[{length.ToString(CultureInfo.InvariantCulture)}];");
                _types.Add(safe, safe);
                // Recording the array type and its element type lets variables of this type be
                // recognised as arrays, and as text when the element is char.
                _arrayTypes.Add(safe);
                _arrayElementTypes.Add(safe, element);
            }
            else if (Match("("))
            {
                List<string> values = [];
                // Each enumerator is the type's normalized name plus the member's normalized name
                // without its "m2_" prefix. For TYPE Color = (Red, Green); this gives m2_color_red
                // and m2_color_green.
                string prefix = safe + "_";
                do
                {
                    M2Token literal = ExpectIdentifier();
                    string constant = prefix + Normalize(literal.Text)[3..];
                    // TryAdd fails on a member name already used by this or any earlier
                    // enumeration.
                    if (!_enumValues.TryAdd(Normalize(literal.Text), constant))
                        Error(literal, $"Duplicate enumeration member '{literal.Text}'.");
                    values.Add(constant);
                } while (Match(","));
                Expect(")");
                Expect(";");
                _typeC.Add($"typedef enum {{ {string.Join(", ", values)} }} {safe};");
                _types.Add(safe, safe);
            }
            else if (Current.Kind == M2TokenKind.Number)
            {
                int lower = ParseIntegerConstant("subrange lower bound");
                Expect("..");
                int upper = ParseIntegerConstant("subrange upper bound");
                Expect(";");
                if (upper < lower) Error(name, "A subrange upper bound must not be less than its lower bound.");
                _typeC.Add($"typedef int32_t {safe};");
                // Mapping to "int32_t" rather than the typedef name gives variables of this type
                // the CType that FOR and ReadInt check for.
                _types.Add(safe, "int32_t");
                _needsStdint = true;
            }
            else
            {
                // Any other form is an alias of a declared or built-in type, emitted as a typedef
                // of the resolved C type.
                string target = ParseTypeReference(name);
                Expect(";");
                _typeC.Add($"typedef {target} {safe};");
                _types.Add(safe, safe);
            }
        }
    }

    private void ParseVariables()
    {
        Expect("VAR");
        // Each group "a, b: T;" declares every listed name with the same C type.
        while (IsIdentifier() && !Is("PROCEDURE") && !Is("BEGIN"))
        {
            List<M2Token> names = [];
            do { names.Add(ExpectIdentifier()); } while (Match(","));
            Expect(":");
            // The type must be a single identifier; an inline ARRAY or RECORD in VAR is not
            // parsed.
            M2Token typeToken = ExpectIdentifier();
            string typeName = Normalize(typeToken.Text);
            string cType;
            // Declared types are looked up first. Only when none matches is the built-in table
            // used, where BOOLEAN maps to int.
            if (!_types.TryGetValue(typeName, out cType!))
            {
                cType = typeToken.Text.ToUpperInvariant() switch
                {
                    "INTEGER" => "int32_t",
                    "CARDINAL" => "uint32_t",
                    "INTEGER64" => "int64_t",
                    "CARDINAL64" => "uint64_t",
                    "REAL" => "double",
                    "BOOLEAN" => "int",
                    "CHAR" => "char",
                    _ => throw Syntax(typeToken, $"Unknown type '{typeToken.Text}'. Declare it in TYPE first.")
                };
                if (cType is "int32_t" or "uint32_t" or "int64_t" or "uint64_t") _needsStdint = true;
            }
            Expect(";");
            foreach (M2Token name in names)
            {
                string safe = Normalize(name.Text);
                if (_variables.ContainsKey(safe) || _constants.ContainsKey(safe) || _types.ContainsKey(safe))
                    Error(name, $"'{name.Text}' is already declared.");
                // IsArray and the element type come from the named type's entry. GetValueOrDefault
                // yields null for non-array types.
                _variables.Add(safe, new M2Variable(safe, cType, _arrayTypes.Contains(typeName),
                    _arrayElementTypes.GetValueOrDefault(typeName)));
                _variableC.Add($"{cType} {safe};");
            }
        }
    }

    /// <summary>
    /// Only parameterless procedures are accepted. The body is built in its own builder and stored
    /// under the normalized name once parsing finishes.
    /// </summary>
    private void ParseProcedure()
    {
        Expect("PROCEDURE");
        M2Token name = ExpectIdentifier();
        string safe = Normalize(name.Text);
        // Only earlier procedures and variables are checked for a clash with this name.
        if (_procedures.ContainsKey(safe) || _variables.ContainsKey(safe))
            Error(name, $"'{name.Text}' is already declared.");
        if (Is("("))
            Error(Current, "Procedure parameters are not in this bounded subset; use zero-argument procedures.");
        Expect(";");
        _currentProcedure = safe;
        StringBuilder body = new();
        // BEGIN is optional; either way, statements are read up to the matching END.
        Match("BEGIN");
        EmitBlock(body, "END");
        Expect("END");
        // The closing name may be omitted. When present it must match the declaration, ignoring
        // case.
        if (IsIdentifier())
        {
            M2Token closing = ExpectIdentifier();
            if (!closing.Text.Equals(name.Text, StringComparison.OrdinalIgnoreCase))
                Error(closing, "Procedure END name does not match its declaration.");
        }
        Expect(";");
        _currentProcedure = null;
        _procedures.Add(safe, new M2Procedure(safe, body.ToString()));
    }

    /// <summary>
    /// Emits statements until a stop word or End is current and leaves that token for the caller to
    /// Expect. Stop words match case-insensitively, because Is does.
    /// </summary>
    private void EmitBlock(StringBuilder output, params string[] stops)
    {
        while (Current.Kind != M2TokenKind.End && !stops.Any(Is))
            EmitStatement(output);
    }

    /// <summary>
    /// Dispatches on the leading keyword. Each branch consumes the whole statement, including a
    /// trailing ';' where one is accepted, and appends C lines indented four spaces.
    /// </summary>
    private void EmitStatement(StringBuilder output)
    {
        if (Match("IF"))
        {
            string branchCondition = ParseExpression();
            Expect("THEN");
            // ConditionExpression drops the outer parentheses ParseExpression puts on a binary
            // result. "a < b" arrives as "(m2_a < m2_b)" and is written as if (m2_a < m2_b) {.
            output.Append("    if (").Append(ConditionExpression(branchCondition)).AppendLine(") {");
            StringBuilder branch = new();
            // Nested bodies go into fresh builders and are then shifted one level by Indent. This
            // keeps nesting depth correct without passing an indent level down.
            EmitBlock(branch, "ELSIF", "ELSE", "END");
            output.Append(Indent(branch, 1));
            // Each ELSIF closes the previous branch and opens the next on one line, so a single
            // closing brace ends the whole chain.
            while (Match("ELSIF"))
            {
                string elsifCondition = ParseExpression();
                Expect("THEN");
                output.Append("    } else if (").Append(ConditionExpression(elsifCondition)).AppendLine(") {");
                branch = new StringBuilder();
                EmitBlock(branch, "ELSIF", "ELSE", "END");
                output.Append(Indent(branch, 1));
            }
            if (Match("ELSE"))
            {
                output.AppendLine("    } else {");
                branch = new StringBuilder();
                EmitBlock(branch, "END");
                output.Append(Indent(branch, 1));
            }
            // One END terminates the entire IF, whatever the number of ELSIF and ELSE branches.
            Expect("END");
            Match(";");
            output.AppendLine("    }");
            return;
        }
        if (Match("CASE"))
        {
            EmitCase(output);
            return;
        }
        if (Match("WHILE"))
        {
            string whileCondition = ParseExpression();
            Expect("DO");
            output.Append("    while (").Append(ConditionExpression(whileCondition)).AppendLine(") {");
            _loopDepth++;
            // The enclosing loop's label is saved and _exitLabel cleared, so an EXIT inside this
            // body targets this loop only.
            int outerExit = _exitLabel;
            _exitLabel = 0;
            StringBuilder loop = new();
            EmitBlock(loop, "END");
            _loopDepth--;
            output.Append(Indent(loop, 1));
            Expect("END");
            Match(";");
            output.AppendLine("    }");
            EmitExitLabel(output, outerExit);
            return;
        }
        if (Match("REPEAT"))
        {
            // REPEAT runs until its condition is true, so it becomes a do-while on the negated
            // condition.
            output.AppendLine("    do {");
            _loopDepth++;
            int outerExit = _exitLabel;
            _exitLabel = 0;
            StringBuilder repeatLoop = new();
            EmitBlock(repeatLoop, "UNTIL");
            _loopDepth--;
            output.Append(Indent(repeatLoop, 1));
            Expect("UNTIL");
            string untilCondition = ParseExpression();
            Match(";");
            output.Append("    } while (!(").Append(untilCondition).AppendLine("));");
            EmitExitLabel(output, outerExit);
            return;
        }
        // The finish and step values are evaluated once into int64_t temporaries inside an outer
        // brace block. The loop runs while the step is positive and the control variable is at
        // most the limit, or the step is negative and it is at least the limit.
        if (Match("FOR"))
        {
            M2Token controlToken = ExpectIdentifier();
            M2Variable control = GetVariable(controlToken);
            // The control variable must be a scalar whose C type is int32_t: INTEGER, or a
            // subrange, which maps to int32_t.
            if (control.IsArray || control.CType != "int32_t")
                Error(controlToken, "FOR requires a scalar INTEGER control variable.");
            Expect(":=");
            string start = ParseExpression();
            Expect("TO");
            string finish = ParseExpression();
            string step = Match("BY") ? ParseExpression() : "1";
            Expect("DO");
            int temp = ++_temporary;
            string limit = "_m2_limit" + temp.ToString();
            string stepName = "_m2_step" + temp.ToString();
            _needsStdint = true;
            // Example: FOR i := 1 TO 10 BY 2 visits 1, 3, 5, 7 and 9, then stops at 11. A zero
            // step fails the step != 0 test, so the body never runs.
            output.Append("    { int64_t ").Append(limit).Append(" = (int64_t)(").Append(finish).Append("); int64_t ")
                .Append(stepName).Append(" = (int64_t)(").Append(step).AppendLine(");")
                .Append("        for (").Append(control.Name).Append(" = (int32_t)(").Append(start).Append("); ")
                .Append(stepName).Append(" != 0 && (").Append(stepName).Append(" > 0 ? (int64_t)")
                .Append(control.Name).Append(" <= ").Append(limit).Append(" : (int64_t)").Append(control.Name)
                .Append(" >= ").Append(limit).Append("); ").Append(control.Name).Append(" += (int32_t)")
                .Append(stepName).AppendLine(") {");
            _loopDepth++;
            int outerExit = _exitLabel;
            _exitLabel = 0;
            StringBuilder loop = new();
            EmitBlock(loop, "END");
            _loopDepth--;
            // The body sits two levels deep, inside both the brace block and the for statement.
            output.Append(Indent(loop, 2));
            Expect("END");
            Match(";");
            output.AppendLine("        }").AppendLine("    }");
            EmitExitLabel(output, outerExit);
            return;
        }
        if (Match("LOOP"))
        {
            // LOOP becomes an endless for (;;) that can only be left through EXIT.
            output.AppendLine("    for (;;) {");
            _loopDepth++;
            int outerExit = _exitLabel;
            _exitLabel = 0;
            StringBuilder loop = new();
            EmitBlock(loop, "END");
            _loopDepth--;
            output.Append(Indent(loop, 1));
            Expect("END");
            Match(";");
            output.AppendLine("    }");
            EmitExitLabel(output, outerExit);
            return;
        }
        // EXIT becomes a goto to a label placed just after the innermost loop. The label number is
        // taken from _temporary at the first EXIT in that loop and reused by later EXITs in the
        // same loop.
        if (Match("EXIT"))
        {
            if (_loopDepth == 0) Error(Previous, "EXIT is valid only inside a loop.");
            if (_exitLabel == 0) _exitLabel = ++_temporary;
            // EXIT WHEN cond becomes a goto guarded by the condition, so execution continues in
            // the loop when it is false.
            if (Match("WHEN"))
            {
                string exitCondition = ParseExpression();
                Match(";");
                output.Append("    if (").Append(ConditionExpression(exitCondition)).Append(") goto _m2_exit").Append(_exitLabel).AppendLine(";");
            }
            else
            {
                Match(";");
                output.Append("    goto _m2_exit").Append(_exitLabel).AppendLine(";");
            }
            return;
        }
        // Identifier-led statements are a qualified library call, WriteLn without parentheses, a
        // record field assignment, a procedure call, or a plain assignment.
        if (IsIdentifier())
        {
            M2Token first = ExpectIdentifier();
            if (Match("."))
            {
                M2Token member = ExpectIdentifier();
                if (Match("("))
                {
                    // A MathLib0 function used as a statement is still evaluated, and its result
                    // is discarded with a (void) cast.
                    if (first.Text.Equals("MathLib0", StringComparison.OrdinalIgnoreCase))
                    {
                        string function = GetMathFunction(first, member);
                        string mathArgument = ParseExpression();
                        if (Match(",")) Error(Current, "MathLib0 functions in this subset take one argument.");
                        Expect(")");
                        Match(";");
                        output.Append("    (void)").Append(function).Append('(').Append(mathArgument).AppendLine(");");
                        return;
                    }
                    EmitLibraryCall(output, first, member);
                    return;
                }
                // Allows InOut.WriteLn or RealInOut.WriteLn written without parentheses; the
                // module name must be spelled exactly.
                if (first.Text is "InOut" or "RealInOut" && member.Text.Equals("WriteLn", StringComparison.OrdinalIgnoreCase))
                {
                    RequireImport(first);
                    Match(";");
                    _needsIo = true;
                    _needsIoNewline = true;
                    output.AppendLine("    rb_console_newline();");
                    return;
                }

                // A dotted target with no '(' is a record field. For example, p.x[i] := 1 becomes
                // m2_p.m2_x[(m2_i)] = 1, and here the ';' is required.
                string qualifiedTarget = ResolveVariable(first) + "." + Normalize(member.Text);
                ParseDesignatorTail(ref qualifiedTarget, first);
                Expect(":=");
                string qualifiedValue = ParseExpression();
                Expect(";");
                output.Append("    ").Append(qualifiedTarget).Append(" = ").Append(qualifiedValue).AppendLine(";");
                return;
            }
            string safeName = Normalize(first.Text);
            // P() is a call, and only empty parentheses are accepted.
            if (Match("("))
            {
                if (!Match(")")) Error(Current, "Procedure calls in this subset take no arguments.");
                Match(";");
                _pendingCalls.Add(first);
                output.Append("    ").Append(safeName).AppendLine("();");
                return;
            }
            // A bare name followed by ';' is a call unless it names a variable. As with the other
            // call form, its existence is checked at the end of Generate.
            if (Current.Text == ";" && !_variables.ContainsKey(safeName))
            {
                Match(";");
                _pendingCalls.Add(first);
                output.Append("    ").Append(safeName).AppendLine("();");
                return;
            }
            // Any other identifier starts an assignment to a declared variable, optionally
            // indexed; the trailing ';' is optional.
            string target = ResolveVariable(first);
            ParseDesignatorTail(ref target, first);
            Expect(":=");
            string value = ParseExpression();
            Match(";");
            output.Append("    ").Append(target).Append(" = ").Append(value).AppendLine(";");
            return;
        }
        Error(Current, $"Unsupported statement beginning with '{Current.Text}'.");
    }

    // EXIT leaves its loop by a label after it, since a break inside a CASE would leave only the switch.
    private void EmitExitLabel(StringBuilder output, int outerExit)
    {
        // A label is written only if some EXIT in the finished loop allocated one. The empty
        // statement after the colon keeps the label valid even at the end of a block. Restoring
        // outerExit lets an enclosing loop keep its own pending label.
        if (_exitLabel != 0) output.Append("    _m2_exit").Append(_exitLabel).AppendLine(": ;");
        _exitLabel = outerExit;
    }

    /// <summary>
    /// Emits a switch in which every arm ends with break. Arms are separated by '|', and an ELSE
    /// arm becomes default and also closes the statement.
    /// </summary>
    private void EmitCase(StringBuilder output)
    {
        string selector = ParseExpression();
        Expect("OF");
        output.Append("    switch (").Append(selector).AppendLine(") {");
        bool sawArm = false;
        do
        {
            // ELSE is checked first in each round. After its body only END may follow, so ELSE
            // must be the last arm.
            if (Match("ELSE"))
            {
                output.AppendLine("    default:");
                StringBuilder elseBlock = new();
                EmitBlock(elseBlock, "END");
                output.Append(Indent(elseBlock, 2)).AppendLine("        break;");
                Expect("END");
                Match(";");
                output.AppendLine("    }");
                return;
            }
            // A '|' is consumed here rather than by the loop condition, which only peeks. A '|'
            // before the first arm is rejected.
            if (Match("|") && !sawArm) Error(Previous, "CASE separator has no preceding arm.");
            List<string> labels = [];
            // Comma-separated labels become consecutive case labels sharing one body. Each label
            // is a single token, so ranges such as 1..5 are not accepted.
            do { labels.Add(ParseCaseLabel()); } while (Match(","));
            Expect(":");
            foreach (string label in labels) output.Append("    case ").Append(label).AppendLine(":");
            StringBuilder body = new();
            EmitBlock(body, "|", "ELSE", "END");
            output.Append(Indent(body, 2)).AppendLine("        break;");
            sawArm = true;
        } while (Is("|") || Is("ELSE"));
        Expect("END");
        Match(";");
        output.AppendLine("    }");
    }

    /// <summary>
    /// Accepts an integer literal, a constant whose value parses as an integer (emitted by its
    /// #define name), or an enumeration member (emitted as its enumerator). A literal such as 2.5
    /// fails the integer parse, and -1 starts with a symbol token, so both are rejected.
    /// </summary>
    private string ParseCaseLabel()
    {
        M2Token token = Take();
        if (token.Kind == M2TokenKind.Number)
        {
            return long.TryParse(token.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                ? token.Text
                : throw Syntax(token, "CASE labels must be integer constants.");
        }
        if (token.Kind == M2TokenKind.Identifier)
        {
            string safe = Normalize(token.Text);
            if (_constants.TryGetValue(safe, out string? value) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return safe;
            if (_enumValues.TryGetValue(safe, out string? enumerationValue))
                return enumerationValue;
        }
        throw Syntax(token, "CASE labels must be integer, named constant, or enumeration literals.");
    }

    /// <summary>
    /// Called after "Module.Member(" has been consumed; each mapping reads its own arguments, the
    /// closing ')' and an optional ';'.
    /// </summary>
    private void EmitLibraryCall(StringBuilder output, M2Token module, M2Token member)
    {
        string libraryName = module.Text;
        string functionName = member.Text;
        if (libraryName is "InOut" or "RealInOut")
        {
            RequireImport(module);
            if (functionName.Equals("WriteLn", StringComparison.OrdinalIgnoreCase))
            {
                if (!Match(")")) Error(Current, "WriteLn takes no arguments in this subset.");
                Match(";");
                _needsIo = true;
                _needsIoNewline = true;
                output.AppendLine("    rb_console_newline();");
            }
            else if (functionName.Equals("WriteString", StringComparison.OrdinalIgnoreCase))
            {
                // WriteString takes one text source: a literal, ARG(i), a text-returning
                // intrinsic, or a variable of an ARRAY OF CHAR type.
                string text = string.Empty;
                if (Current.Kind == M2TokenKind.String)
                {
                    // String token text is already quoted and escaped for C by Lex, so it is
                    // inserted as is.
                    text = Take().Text;
                }
                else if (Is("ARG") && Peek(1).Text == "(")
                {
                    Take();
                    Expect("(");
                    string index = ParseExpression();
                    Expect(")");
                    _needsArgs = true;
                    text = "rb_args_get((int)(" + index + "))";
                }
                else if ((Is("BOOLEAN_TEXT") || Is("DATETIME_FORMAT_VALUE")) && Peek(1).Text == "(")
                {
                    text = ParseRuntimeIntrinsic(Take());
                }
                else if (IsIdentifier() && GetVariable(Current) is { IsArray: true, ElementType: "char" })
                {
                    Take();
                    // Peek(-1) is the token taken just before, namely the array variable.
                    text = "(const char*)" + GetVariable(Peek(-1)).Name;
                }
                else Error(Current, "WriteString accepts a string literal, ARRAY OF CHAR, ARG(index), BOOLEAN_TEXT(value), or DATETIME_FORMAT_VALUE(...).");
                Expect(")");
                Match(";");
                _needsIo = true;
                _needsIoWriteText = true;
                output.Append("    rb_console_write_text(").Append(text).AppendLine(");");
            }
            else if (functionName.Equals("WriteInt", StringComparison.OrdinalIgnoreCase))
            {
                string value = ParseExpression();
                string? width = Match(",") ? ParseExpression() : null;
                Expect(")");
                Match(";");
                _needsIo = true;
                _needsIoWriteInteger = true;
                // Without a width argument the call passes 0 as the width.
                output.Append("    rb_console_write_integer((int)(").Append(value).Append("), ")
                    .Append(width is null ? "0" : $"(int)({width})").AppendLine(");");
            }
            else if (functionName.Equals("WriteReal", StringComparison.OrdinalIgnoreCase) && libraryName == "RealInOut")
            {
                string value = ParseExpression();
                string? precision = Match(",") ? ParseExpression() : null;
                Expect(")");
                Match(";");
                _needsIo = true;
                _needsIoWriteReal = true;
                output.Append("    rb_console_write_real((double)(").Append(value).Append("), ")
                    .Append(precision is null ? "17" : $"(int)({precision})").AppendLine(");");
            }
            else if (functionName.Equals("ReadInt", StringComparison.OrdinalIgnoreCase) && libraryName == "InOut" ||
                     functionName.Equals("ReadReal", StringComparison.OrdinalIgnoreCase) && libraryName == "RealInOut")
            {
                M2Token target = ExpectIdentifier();
                M2Variable variable = GetVariable(target);
                string name = variable.Name;
                Expect(")");
                Match(";");
                _needsIo = true;
                _needsIoReadNumber = true;
                bool integer = functionName.Equals("ReadInt", StringComparison.OrdinalIgnoreCase);
                // Subrange variables have CType int32_t, so they are also accepted as ReadInt
                // targets.
                if (integer && variable.CType is not ("int32_t" or "uint32_t" or "int"))
                    Error(target, "ReadInt requires INTEGER, CARDINAL, or BOOLEAN storage.");
                if (!integer && variable.CType != "double")
                    Error(target, "ReadReal requires REAL storage.");
                int temporary = ++_temporary;
                string temporaryName = "_m2_input" + temporary.ToString();
                // The number is read into a double temporary and cast to the target's C type. The
                // target is assigned only when the read call returns nonzero; otherwise it keeps
                // its previous value.
                output.Append("    { double ").Append(temporaryName).Append(" = 0.0; if (rb_console_read_number(&")
                    .Append(temporaryName).Append(") ) ").Append(name).Append(" = (")
                    .Append(variable.CType).Append(")").Append(temporaryName).AppendLine("; }");
            }
            else if (functionName.Equals("ReadString", StringComparison.OrdinalIgnoreCase) && libraryName == "InOut")
            {
                M2Token target = ExpectIdentifier();
                M2Variable variable = GetVariable(target);
                if (!variable.IsArray || variable.ElementType != "char")
                    Error(target, "ReadString requires an ARRAY OF CHAR target.");
                Expect(")");
                Match(";");
                _needsIo = true;
                _needsIoReadLine = true;
                // The capacity passed is sizeof the array. When the read call returns zero, the
                // first element is set to 0, leaving an empty string.
                output.Append("    if (!rb_console_read_line((char*)").Append(variable.Name).Append(", sizeof ")
                    .Append(variable.Name).Append(")) ").Append(variable.Name).AppendLine("[0] = 0;");
            }
            else Error(member, $"Unsupported {libraryName} mapping '{functionName}'. Supported mappings are WriteString, WriteInt, WriteLn, ReadInt, and RealInOut.WriteReal/ReadReal.");
            return;
        }
        if (libraryName == "MathLib0")
        {
            RequireImport(module);
            string function = GetMathFunction(module, member);
            string argument = ParseExpression();
            if (Match(",")) Error(Current, "MathLib0 functions in this subset take one argument.");
            Expect(")");
            Match(";");
            _needsMath = true;
            output.Append("    (void)").Append(function).Append('(').Append(argument).AppendLine(");");
            return;
        }
        Error(module, $"Unsupported module qualifier '{libraryName}'.");
    }

    /// <summary>
    /// Called with the intrinsic's name already taken. It reads '(' and the arguments, adds the
    /// needed runtime prototype, and returns a C expression. Text arguments go through
    /// ReadTextPointer, writable buffers through ReadCharBuffer, byte input through
    /// ReadBytePointer, and numbers through ParseExpression.
    /// </summary>
    private string ParseRuntimeIntrinsic(M2Token name)
    {
        string intrinsic = name.Text.ToUpperInvariant();
        Expect("(");
        // Handle intrinsics take only int arguments, and the count comes from the table.
        // HANDLE_SET_II(h, 1, 2) yields rb_handle_set_ii((int)(m2_h),(int)(1),(int)(2)) with the
        // prototype int rb_handle_set_ii(int,int,int);. The default arm is HANDLE_HAS_INTEGER, the
        // only name left in the set.
        if (IsHandleRuntimeIntrinsic(intrinsic))
        {
            (string function, int count) = intrinsic switch
            {
                "HANDLE_CREATE" => ("rb_handle_create", 1),
                "HANDLE_COUNT" => ("rb_handle_count", 1),
                "HANDLE_CLEAR" => ("rb_handle_clear", 1),
                "HANDLE_DESTROY" => ("rb_handle_destroy", 1),
                "HANDLE_SET_II" => ("rb_handle_set_ii", 3),
                "HANDLE_GET_II" => ("rb_handle_get_ii", 2),
                "HANDLE_DELETE_INTEGER" => ("rb_handle_delete_integer", 2),
                _ => ("rb_handle_has_integer", 2),
            };
            string[] handleArguments = new string[count];
            for (int index = 0; index < handleArguments.Length; index++)
            {
                if (index > 0) Expect(",");
                handleArguments[index] = ParseExpression();
            }
            Expect(")");
            _runtimePrototypes.Add($"int {function}({string.Join(",", Enumerable.Repeat("int", count))});");
            return function + "(" + string.Join(",", handleArguments.Select(argument => "(int)(" + argument + ")")) + ")";
        }
        if (intrinsic == "DATETIME_FORMAT_VALUE")
        {
            string value = ParseExpression();
            Expect(",");
            // Argument order is value, format text, UTC flag; the format may be a literal,
            // BOOLEAN_TEXT(...) or a char array.
            string format = ReadTextPointer();
            Expect(",");
            string utc = ParseExpression();
            Expect(")");
            _runtimePrototypes.Add("const char *rb_datetime_format_value(double,const char*,int);");
            return $"rb_datetime_format_value((double)({value}),{format},(int)({utc}))";
        }
        if (intrinsic is "RANDOM_SEED" or "RANDOM_UINT32" or "RANDOM_RANGE" or "RANDOM_REAL")
        {
            // Only RANDOM_SEED and RANDOM_RANGE take arguments; RANDOM_RANGE takes two.
            string first = intrinsic is "RANDOM_UINT32" or "RANDOM_REAL" ? string.Empty :
                ParseExpression();
            string second = string.Empty;
            if (intrinsic == "RANDOM_RANGE")
            {
                Expect(",");
                second = ParseExpression();
            }
            Expect(")");
            _needsStdint = true;
            string function = intrinsic switch
            {
                "RANDOM_SEED" => "rb_random_seed",
                "RANDOM_UINT32" => "rb_random_u32",
                "RANDOM_RANGE" => "rb_random_range",
                _ => "rb_random_real",
            };
            // All four random prototypes are added whenever any one of them is used.
            _runtimePrototypes.Add("int rb_random_seed(uint64_t);");
            _runtimePrototypes.Add("uint32_t rb_random_u32(void);");
            _runtimePrototypes.Add("int32_t rb_random_range(int32_t,int32_t);");
            _runtimePrototypes.Add("double rb_random_real(void);");
            return intrinsic switch
            {
                "RANDOM_SEED" => function + $"((uint64_t)({first}))",
                "RANDOM_RANGE" => $"{function}((int32_t)({first}),(int32_t)({second}))",
                _ => function + "()",
            };
        }
        // The call returns the runtime's status, and the parsed value is written through the
        // target's address. The target must be a scalar of exactly the matching C type: INTEGER64,
        // CARDINAL64, REAL or BOOLEAN.
        if (intrinsic is "PARSE_INT64" or "PARSE_UINT64" or "PARSE_REAL" or "PARSE_BOOLEAN")
        {
            string text = ReadTextPointer();
            Expect(",");
            M2Token target = ExpectIdentifier();
            M2Variable variable = GetVariable(target);
            string expected = intrinsic switch { "PARSE_INT64" => "int64_t", "PARSE_UINT64" => "uint64_t", "PARSE_REAL" => "double", _ => "int" };
            if (variable.IsArray || variable.CType != expected) Error(target, $"{intrinsic} requires a scalar {expected} output variable.");
            Expect(")");
            string function = intrinsic switch
            {
                "PARSE_INT64" => "rb_integer_parse_i64",
                "PARSE_UINT64" => "rb_integer_parse_u64",
                "PARSE_REAL" => "rb_float_parse",
                _ => "rb_boolean_parse",
            };
            string prototype = intrinsic switch
            {
                "PARSE_INT64" => "int rb_integer_parse_i64(const char*,int64_t*);",
                "PARSE_UINT64" => "int rb_integer_parse_u64(const char*,uint64_t*);",
                "PARSE_REAL" => "int rb_float_parse(const char*,double*);",
                _ => "int rb_boolean_parse(const char*,int*);",
            };
            // The flag is or-ed in so an earlier use that set it is not undone.
            _needsStdint |= intrinsic is "PARSE_INT64" or "PARSE_UINT64";
            _runtimePrototypes.Add(prototype);
            return $"{function}({text},&{variable.Name})";
        }
        // Arguments are value, then a precision for FORMAT_REAL only, then an output char array
        // and its capacity.
        if (intrinsic is "FORMAT_INT64" or "FORMAT_UINT64" or "FORMAT_REAL")
        {
            string value = ParseExpression();
            Expect(",");
            string? precision = intrinsic == "FORMAT_REAL" ? ParseExpression() : null;
            if (precision is not null) Expect(",");
            string output = ReadCharBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(")");
            string function = intrinsic switch { "FORMAT_INT64" => "rb_integer_format_i64", "FORMAT_UINT64" => "rb_integer_format_u64", _ => "rb_float_format" };
            string prototype = intrinsic switch { "FORMAT_INT64" => "int rb_integer_format_i64(int64_t,char*,size_t);", "FORMAT_UINT64" => "int rb_integer_format_u64(uint64_t,char*,size_t);", _ => "int rb_float_format(double,int,char*,size_t);" };
            _needsStdint |= intrinsic is "FORMAT_INT64" or "FORMAT_UINT64";
            _runtimePrototypes.Add(prototype);
            return intrinsic == "FORMAT_REAL" ? $"{function}((double)({value}),(int)({precision}),{output},(size_t)({capacity}))" : $"{function}({value},{output},(size_t)({capacity}))";
        }
        if (intrinsic == "BOOLEAN_TEXT")
        {
            string value = ParseExpression();
            Expect(")");
            _runtimePrototypes.Add("const char *rb_boolean_format(int);");
            return "rb_boolean_format((int)(" + value + "))";
        }
        if (intrinsic == "STRING_LENGTH")
        {
            string text = ReadTextPointer(); Expect(")");
            _runtimePrototypes.Add("size_t rb_string_length(const char*);"); return "rb_string_length(" + text + ")";
        }
        if (intrinsic == "STRING_UTF8_VALID")
        {
            string text = ReadTextPointer(); Expect(")");
            _runtimePrototypes.Add("int rb_string_utf8_valid(const char*);"); return "rb_string_utf8_valid(" + text + ")";
        }
        // Arguments are output buffer, capacity and source text; STRING_CONCAT takes a second
        // source text, which is appended to the argument list.
        if (intrinsic is "STRING_COPY" or "STRING_CONCAT")
        {
            string output = ReadCharBuffer(); Expect(","); string capacity = ParseExpression(); Expect(",");
            string text = ReadTextPointer(); if (intrinsic == "STRING_CONCAT") { Expect(","); text += "," + ReadTextPointer(); } Expect(")");
            string function = intrinsic == "STRING_COPY" ? "rb_string_copy" : "rb_string_concat";
            string prototype = intrinsic == "STRING_COPY" ? "int rb_string_copy(char*,size_t,const char*);" : "int rb_string_concat(char*,size_t,const char*,const char*);";
            _runtimePrototypes.Add(prototype); return $"{function}({output},(size_t)({capacity}),{text})";
        }
        // Each of these takes two text arguments and returns the runtime's int result.
        if (intrinsic is "STRING_EQUALS" or "REGEX_MATCH" or "REGEX_SEARCH")
        {
            string first = ReadTextPointer(); Expect(","); string second = ReadTextPointer(); Expect(")");
            string function = intrinsic switch { "STRING_EQUALS" => "rb_string_equals", "REGEX_MATCH" => "rb_regex_match", _ => "rb_regex_search" };
            string prototype = intrinsic switch { "STRING_EQUALS" => "int rb_string_equals(const char*,const char*);", "REGEX_MATCH" => "int rb_regex_match(const char*,const char*);", _ => "int rb_regex_search(const char*,const char*);" };
            _runtimePrototypes.Add(prototype); return $"{function}({first},{second})";
        }
        if (intrinsic == "JSON_READ_FILE")
        {
            string path = ReadTextPointer(); Expect(","); string output = ReadCharBuffer(); Expect(","); string capacity = ParseExpression(); Expect(")");
            _runtimePrototypes.Add("int rb_json_read_file(const char*,char*,size_t);"); return $"rb_json_read_file({path},{output},(size_t)({capacity}))";
        }
        if (intrinsic == "JSON_WRITE_FILE")
        {
            string path = ReadTextPointer(); Expect(","); string text = ReadTextPointer(); Expect(")");
            _runtimePrototypes.Add("int rb_json_write_file(const char*,const char*);"); return $"rb_json_write_file({path},{text})";
        }
        if (intrinsic == "JSON_WRITE_STRING_FILE")
        {
            string path = ReadTextPointer(); Expect(","); string token = ReadTextPointer(); Expect(","); string text = ReadTextPointer(); Expect(")");
            _runtimePrototypes.Add("int rb_json_write_string_file(const char*,const char*,const char*);"); return $"rb_json_write_string_file({path},{token},{text})";
        }
        if (intrinsic == "JSON_GET_STRING")
        {
            string path = ReadTextPointer(); Expect(","); string key = ReadTextPointer(); Expect(","); string output = ReadCharBuffer(); Expect(","); string capacity = ParseExpression(); Expect(")");
            _runtimePrototypes.Add("int rb_json_get_string(const char*,const char*,char*,size_t);"); return $"rb_json_get_string({path},{key},{output},(size_t)({capacity}))";
        }
        // Wrapped in a C comma expression so it can be used as a value. It zeroes a hidden status
        // and value, calls the runtime with the value's address, copies the value into the target
        // with a cast to the target's C type, and yields the status.
        if (intrinsic is "JSON_GET_NUMBER" or "JSON_GET_BOOLEAN")
        {
            string path = ReadTextPointer(); Expect(","); string key = ReadTextPointer(); Expect(",");
            M2Token target = ExpectIdentifier(); M2Variable variable = GetVariable(target);
            string function = intrinsic == "JSON_GET_NUMBER" ? "rb_json_get_number" : "rb_json_get_boolean";
            string outputType = intrinsic == "JSON_GET_NUMBER" ? "double" : "int";
            bool validTarget = intrinsic == "JSON_GET_NUMBER" ? variable is { IsArray: false, CType: "double" } : variable is { IsArray: false, CType: "int32_t" or "uint32_t" or "int" };
            if (!validTarget) Error(target, intrinsic == "JSON_GET_NUMBER" ? "JSON_GET_NUMBER target must be a scalar REAL." : "JSON_GET_BOOLEAN target must be a scalar INTEGER, CARDINAL, or BOOLEAN.");
            // The hidden names are numbered from _temporary, giving one global pair per call site.
            Expect(")"); int temporary = ++_temporary; string value = "m2_json_value_" + temporary.ToString(), status = "m2_json_status_" + temporary.ToString();
            _runtimeGlobals.Add(outputType + " " + value + ";"); _runtimeGlobals.Add("int " + status + ";");
            _runtimePrototypes.Add(intrinsic == "JSON_GET_NUMBER" ? "int rb_json_get_number(const char*,const char*,double*);" : "int rb_json_get_boolean(const char*,const char*,int*);");
            return $"(({status} = 0), ({value} = 0), ({status} = {function}({path},{key},&{value})), ({variable.Name} = ({variable.CType}){value}), {status})";
        }
        if (intrinsic == "JSON_ENCODE_STRING")
        {
            string value = ReadTextPointer(); Expect(","); string output = ReadCharBuffer(); Expect(","); string capacity = ParseExpression(); Expect(")");
            _runtimePrototypes.Add("int rb_json_encode_string(const char*,char*,size_t);"); return $"rb_json_encode_string({value},{output},(size_t)({capacity}))";
        }
        // Arguments are byte input, its length, an output char array and that array's capacity;
        // the digest text goes into the buffer.
        if (intrinsic is "CRYPTO_SHA1" or "CRYPTO_SHA224" or "CRYPTO_SHA256")
        {
            string input = ReadBytePointer(); Expect(","); string inputLength = ParseExpression(); Expect(",");
            string output = ReadCharBuffer(); Expect(","); string capacity = ParseExpression(); Expect(")");
            string function = intrinsic switch { "CRYPTO_SHA1" => "rb_crypto_sha1", "CRYPTO_SHA224" => "rb_crypto_sha224", _ => "rb_crypto_sha256" };
            _runtimePrototypes.Add("int " + function + "(const unsigned char*,size_t,char*,size_t);");
            return $"{function}({input},(size_t)({inputLength}),{output},(size_t)({capacity}))";
        }
        if (intrinsic is "CRYPTO_BASE64_ENCODE" or "CRYPTO_HEX_ENCODE")
        {
            string input = ReadBytePointer(); Expect(","); string inputLength = ParseExpression(); Expect(",");
            string output = ReadCharBuffer(); Expect(","); string capacity = ParseExpression(); Expect(")");
            string function = intrinsic == "CRYPTO_BASE64_ENCODE" ? "rb_crypto_base64_encode" : "rb_crypto_hex_encode";
            _runtimePrototypes.Add("int " + function + "(const unsigned char*,size_t,char*,size_t);");
            return $"{function}({input},(size_t)({inputLength}),{output},(size_t)({capacity}))";
        }
        // The decoded bytes are written into the char array through an unsigned char* cast. The
        // decoded length goes to a hidden size_t and is then copied into the integer target; the
        // status is the expression's value.
        if (intrinsic is "CRYPTO_BASE64_DECODE" or "CRYPTO_HEX_DECODE")
        {
            string text = ReadTextPointer(); Expect(","); string output = ReadCharBuffer(); Expect(","); string capacity = ParseExpression(); Expect(",");
            M2Token target = ExpectIdentifier(); M2Variable variable = GetVariable(target);
            bool validTarget = variable is { IsArray: false, CType: "int32_t" or "uint32_t" or "int" };
            if (!validTarget) Error(target, "Decode output-length target must be a scalar INTEGER, CARDINAL, or BOOLEAN.");
            Expect(")"); int temporary = ++_temporary; string length = "m2_crypto_size_" + temporary.ToString(), status = "m2_crypto_status_" + temporary.ToString();
            _runtimeGlobals.Add("size_t " + length + ";"); _runtimeGlobals.Add("int " + status + ";");
            string function = intrinsic == "CRYPTO_BASE64_DECODE" ? "rb_crypto_base64_decode" : "rb_crypto_hex_decode";
            _runtimePrototypes.Add("int " + function + "(const char*,unsigned char*,size_t,size_t*);");
            return $"(({length} = 0), ({status} = {function}({text},(unsigned char*)({output}),(size_t)({capacity}),&{length})), ({variable.Name} = ({variable.CType}){length}), {status})";
        }
        if (intrinsic == "CRYPTO_CRC32")
        {
            string input = ReadBytePointer(); Expect(","); string length = ParseExpression(); Expect(")");
            // CRC32 returns uint32_t, so stdint.h must be included.
            _needsStdint = true; _runtimePrototypes.Add("uint32_t rb_crypto_crc32(const unsigned char*,size_t);");
            return $"rb_crypto_crc32({input},(size_t)({length}))";
        }
        // Names that start with JSON_ or CRYPTO_ but match no branch arrive here, because
        // IsRuntimeIntrinsic accepts either prefix.
        Error(name, $"Unsupported JSON/Crypto intrinsic '{name.Text}'.");
        // Error always throws, so this return is never reached; the method's signature still needs
        // one.
        return string.Empty;
    }

    /// <summary>
    /// Accepts a string literal, a BOOLEAN_TEXT(...) call or an ARRAY OF CHAR variable, and returns
    /// C text usable as const char*.
    /// </summary>
    private string ReadTextPointer()
    {
        if (Current.Kind == M2TokenKind.String) return Take().Text;
        if (Is("BOOLEAN_TEXT") && Peek(1).Text == "(") return ParseRuntimeIntrinsic(Take());
        M2Token token = ExpectIdentifier();
        M2Variable variable = GetVariable(token);
        if (!variable.IsArray || variable.ElementType != "char") Error(token, "Text arguments must be string literals or ARRAY OF CHAR variables.");
        return "(const char*)" + variable.Name;
    }

    /// <summary>
    /// Same inputs as ReadTextPointer except BOOLEAN_TEXT, with the result cast to const unsigned
    /// char*.
    /// </summary>
    private string ReadBytePointer()
    {
        if (Current.Kind == M2TokenKind.String) return "(const unsigned char*)" + Take().Text;
        M2Token token = ExpectIdentifier(); M2Variable variable = GetVariable(token);
        if (!variable.IsArray || variable.ElementType != "char") Error(token, "Byte input arguments must be string literals or ARRAY OF CHAR variables.");
        return "(const unsigned char*)" + variable.Name;
    }

    /// <summary>
    /// Only ARRAY OF CHAR variables are accepted, since the runtime writes into this argument;
    /// literals are not.
    /// </summary>
    private string ReadCharBuffer()
    {
        M2Token token = ExpectIdentifier(); M2Variable variable = GetVariable(token);
        if (!variable.IsArray || variable.ElementType != "char") Error(token, "Output buffers must be declared ARRAY OF CHAR.");
        return "(char*)" + variable.Name;
    }

    /// <summary>
    /// Used by ParseExpression to decide whether an identifier starts an intrinsic call. ARG,
    /// ARG_COUNT and DATETIME_NOW are handled separately there.
    /// </summary>
    private static bool IsRuntimeIntrinsic(string name)
        => name.Equals("DATETIME_FORMAT_VALUE", StringComparison.OrdinalIgnoreCase) ||
           name.ToUpperInvariant() is "PARSE_INT64" or "PARSE_UINT64" or "PARSE_REAL" or "PARSE_BOOLEAN" or
               "FORMAT_INT64" or "FORMAT_UINT64" or "FORMAT_REAL" or "BOOLEAN_TEXT" or
               "RANDOM_SEED" or "RANDOM_UINT32" or "RANDOM_RANGE" or "RANDOM_REAL" or
               "STRING_LENGTH" or "STRING_UTF8_VALID" or "STRING_COPY" or "STRING_CONCAT" or
               "STRING_EQUALS" or "REGEX_MATCH" or "REGEX_SEARCH" ||
           IsHandleRuntimeIntrinsic(name) || name.StartsWith("JSON_", StringComparison.OrdinalIgnoreCase) ||
           name.StartsWith("CRYPTO_", StringComparison.OrdinalIgnoreCase);

    private static bool IsHandleRuntimeIntrinsic(string name)
        => name.ToUpperInvariant() is "HANDLE_CREATE" or "HANDLE_SET_II" or "HANDLE_GET_II" or "HANDLE_COUNT" or
            "HANDLE_CLEAR" or "HANDLE_DESTROY" or "HANDLE_DELETE_INTEGER" or "HANDLE_HAS_INTEGER";

    /// <summary>
    /// Parses one primary and then folds binary operators whose precedence is at least
    /// minimumPrecedence. The right side is parsed at precedence + 1, which makes every operator
    /// left-associative, and each result is fully parenthesized. For a + b * c, '+' (4) parses its
    /// right side at 5, which takes b * c, giving (m2_a + (m2_b * m2_c)).
    /// </summary>
    private string ParseExpression(int minimumPrecedence = 0)
    {
        string left = string.Empty;
        M2Token token = Take();
        if (token.Kind == M2TokenKind.Number)
        {
            left = token.Text;
        }
        else if (token.Kind == M2TokenKind.String)
        {
            // String literals are valid only where a text reader expects them, so they are
            // rejected as general values.
            Error(token, "String literals are supported only as arguments to InOut.WriteString.");
            return string.Empty;
        }
        else if (token.Text == "(")
        {
            left = '(' + ParseExpression() + ')';
            Expect(")");
        }
        else if (IsWord(token, "NOT") || token.Text is "+" or "-")
        {
            string operand = ParseExpression(7);
            left = (IsWord(token, "NOT") ? "!" : token.Text) + '(' + operand + ')';
        }
        else
        {
            if (token.Kind != M2TokenKind.Identifier)
            {
                Error(token, $"Expected expression, found '{token.Text}'.");
                return string.Empty;
            }

            if (token.Text.Equals("HANDLE_INTEGER_INTEGER", StringComparison.OrdinalIgnoreCase))
                left = "4";
            else if (IsRuntimeIntrinsic(token.Text))
                left = ParseRuntimeIntrinsic(token);
            else if (token.Text.Equals("ARG_COUNT", StringComparison.OrdinalIgnoreCase))
            {
                Expect("("); Expect(")"); _needsArgs = true; left = "rb_args_count()";
            }
            else if (token.Text.Equals("DATETIME_NOW", StringComparison.OrdinalIgnoreCase))
            {
                Expect("("); Expect(")"); _needsDateTime = true; left = "rb_datetime_now()";
            }
            else if (token.Text.Equals("ARG", StringComparison.OrdinalIgnoreCase))
                Error(token, "ARG(index) returns text and is supported only by InOut.WriteString.");
            else if (IsLibraryIdentifier(token.Text) && Match("."))
            {
                M2Token member = ExpectIdentifier();
                if (!token.Text.Equals("MathLib0", StringComparison.OrdinalIgnoreCase))
                    Error(member, "InOut and RealInOut procedures are statements, not expressions.");
                Expect("(");
                string argument = ParseExpression();
                if (Match(",")) Error(Current, "MathLib0 functions in this subset take one argument.");
                Expect(")");
                left = GetMathFunction(token, member) + '(' + argument + ')';
                _needsMath = true;
            }
            else
            {
            // Plain names resolve in order: TRUE and FALSE, constants, enumeration members, then
            // variables. Procedures, types and unknown names are errors.
            if (IsWord(token, "TRUE"))
                left = "1";
            else if (IsWord(token, "FALSE"))
                left = "0";
            else if (_constants.ContainsKey(Normalize(token.Text)))
                left = Normalize(token.Text);
            else if (_enumValues.TryGetValue(Normalize(token.Text), out string? enumerationValue))
                left = enumerationValue;
            else if (_variables.ContainsKey(Normalize(token.Text)))
                left = ResolveVariable(token);
            else if (_procedures.ContainsKey(Normalize(token.Text)))
                Error(token, "Procedures are statements and cannot be used as expressions.");
            else if (_types.ContainsKey(Normalize(token.Text)))
                Error(token, "Type names cannot be used as values.");
            else
                Error(token, $"Identifier '{token.Text}' is not declared.");
            // Indexes and field selections may repeat in any order. For example, a[i].x[j] becomes
            // m2_a[(m2_i)].m2_x[(m2_j)].
            ParseDesignatorTail(ref left, token);
            while (Match("."))
            {
                M2Token field = ExpectIdentifier();
                left += "." + Normalize(field.Text);
                ParseDesignatorTail(ref left, field);
            }
            }
        }

        // The current token is consumed only when it is a binary operator of sufficient
        // precedence. Any other token, such as ')' or THEN, ends the expression and is left for
        // the caller.
        while (TryOperator(Current, out string? op, out int precedence) && precedence >= minimumPrecedence)
        {
            Take();
            string right = ParseExpression(precedence + 1);
            left = "(" + left + " " + op + " " + right + ")";
        }
        return left;
    }

    /// <summary>
    /// Each [expr] is appended as [(expr)], with the index used unchanged; this matches C indexing
    /// because arrays are declared from zero.
    /// </summary>
    private void ParseDesignatorTail(ref string target, M2Token origin)
    {
        while (Match("["))
        {
            string index = ParseExpression();
            Expect("]");
            target += $"[({index})]";
        }
    }

    /// <summary>
    /// Declared types are checked first, so a TYPE that shares a built-in's name takes precedence.
    /// Built-in fixed-width types also set the stdint flag through SetStdint.
    /// </summary>
    private string ParseTypeReference(M2Token at)
    {
        M2Token type = ExpectIdentifier();
        string safe = Normalize(type.Text);
        if (_types.TryGetValue(safe, out string? named))
            return named;
        return type.Text.ToUpperInvariant() switch
        {
            "INTEGER" => SetStdint("int32_t"),
            "CARDINAL" => SetStdint("uint32_t"),
            "INTEGER64" => SetStdint("int64_t"),
            "CARDINAL64" => SetStdint("uint64_t"),
            "REAL" => "double",
            "BOOLEAN" => "int",
            "CHAR" => "char",
            _ => throw Syntax(type, $"Unknown type '{type.Text}' in declaration '{at.Text}'.")
        };
    }

    private string SetStdint(string type)
    {
        _needsStdint = true;
        return type;
    }

    /// <summary>
    /// Member names match case-insensitively. Both Atan and Arctan map to the same function, and
    /// Log maps to the base-10 logarithm.
    /// </summary>
    private string GetMathFunction(M2Token module, M2Token member)
    {
        RequireImport(module);
        _needsMath = true;
        return member.Text.ToUpperInvariant() switch
        {
            "SQRT" => "rb_math_sqrt",
            "SIN" => "rb_math_sin",
            "COS" => "rb_math_cos",
            "TAN" => "rb_math_tan",
            "ATAN" or "ARCTAN" => "rb_math_atan",
            "EXP" => "rb_math_exp",
            "LN" => "rb_math_ln",
            "LOG" => "rb_math_log10",
            "ABS" => "rb_math_abs",
            _ => throw Syntax(member, $"Unsupported MathLib0 mapping '{member.Text}'. Supported functions are Sqrt, Sin, Cos, Tan, Arctan, Exp, Ln, Log, and Abs.")
        };
    }

    private string ResolveVariable(M2Token token)
    {
        // Returns the normalized C name of a declared variable, or throws when none exists.
        if (!_variables.TryGetValue(Normalize(token.Text), out M2Variable? variable))
            throw Syntax(token, $"Variable '{token.Text}' is not declared.");
        return variable.Name;
    }

    private string ResolveVariableIfKnown(M2Token token)
        => !_variables.ContainsKey(Normalize(token.Text)) ? Normalize(token.Text) : ResolveVariable(token);

    private M2Variable GetVariable(M2Token token)
    {
        if (!_variables.TryGetValue(Normalize(token.Text), out M2Variable? variable))
            throw Syntax(token, $"Variable '{token.Text}' is not declared.");
        return variable;
    }

    private void RequireImport(M2Token token)
    {
        // _imports ignores case, so this check accepts any casing of an imported name.
        if (!_imports.Contains(token.Text))
            Error(token, $"'{token.Text}' must be listed in IMPORT before it is used.");
    }

    /// <summary>
    /// Only a number token that parses as int is accepted; named constants and signed values are
    /// rejected.
    /// </summary>
    private int ParseIntegerConstant(string description)
    {
        M2Token value = Take();
        int result = 0;
        if (value.Kind != M2TokenKind.Number || !int.TryParse(value.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            Error(value, $"Expected integer {description}.");
        return result;
    }

    private static bool IsLibraryIdentifier(string value)
        => value is "InOut" or "RealInOut" or "MathLib0";

    /// <summary>
    /// Lowercases the name, replaces every character outside a-z, 0-9 and _ with '_', and prefixes
    /// "m2_". MaxValue becomes m2_maxvalue, so names differing only in case are the same name, and
    /// no result can equal a C keyword. Non-ASCII letters allowed by the lexer all become '_', so
    /// names that differ only in such letters collide.
    /// </summary>
    private static string Normalize(string value)
        => "m2_" + Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9_]", "_");
    /// <summary>
    /// Removes one pair of outer parentheses, and only when they enclose the whole text. A depth
    /// scan finds where the first '(' closes. For ((m2_a &lt; m2_b)) it closes at the last
    /// character, giving (m2_a &lt; m2_b); for (a) + (b) it closes earlier, so the text is returned
    /// unchanged.
    /// </summary>
    private static string ConditionExpression(string expression)
    {
        if (string.IsNullOrEmpty(expression) || expression[0] != '(' || expression[^1] != ')')
            return expression;

        int depth = 0;
        for (int index = 0; index < expression.Length; index++)
        {
            if (expression[index] == '(') { depth++; continue; }
            if (expression[index] == ')' && --depth == 0)
                return index == expression.Length - 1 ? expression[1..^1] : expression;
        }
        return expression;
    }

    /// <summary>
    /// Maps a token to its C operator and precedence: OR 1, AND 2, relations 3, + and - 4, *, /,
    /// DIV and MOD 5. Non-operators yield -1 and false. DIV and / both become C '/', so the operand
    /// types decide integer or real division.
    /// </summary>
    private static bool TryOperator(M2Token token, out string op, out int precedence)
    {
        (op, precedence) = token.Text.ToUpperInvariant() switch
        {
            "OR" => ("||", 1),
            "AND" => ("&&", 2),
            "=" => ("==", 3),
            "#" or "<>" => ("!=", 3),
            "<" => ("<", 3),
            "<=" => ("<=", 3),
            ">" => (">", 3),
            ">=" => (">=", 3),
            "+" => ("+", 4),
            "-" => ("-", 4),
            "*" => ("*", 5),
            "/" => ("/", 5),
            "DIV" => ("/", 5),
            "MOD" => ("%", 5),
            _ => (string.Empty, -1)
        };
        return precedence >= 0;
    }

    /// <summary>
    /// Splits on '\n', drops empty lines and any trailing '\r', and prefixes four spaces per level
    /// to each remaining line.
    /// </summary>
    private static string Indent(StringBuilder text, int levels)
    {
        string padding = new(' ', levels * 4);
        StringBuilder result = new();
        foreach (string line in text.ToString().Split('\n'))
            if (line.Length > 0) result.Append(padding).AppendLine(line.TrimEnd('\r'));
        return result.ToString();
    }

    /// <summary>
    /// Produces identifier, number, string and symbol tokens with 1-based line and column, skipping
    /// whitespace, // comments and nested (* *) comments. Keywords are ordinary identifiers,
    /// recognised later by their text.
    /// </summary>
    private static List<M2Token> Lex(string source)
    {
        List<M2Token> tokens = [];
        int i = 0, line = 1, column = 1;
        // A newline resets the column, and '\r' does not advance it, so CRLF and LF input report
        // the same positions.
        void Advance(char c) { i++; if (c == '\n') { line++; column = 1; } else if (c != '\r') column++; }
        while (i < source.Length)
        {
            char c = source[i];
            if (char.IsWhiteSpace(c)) { Advance(c); continue; }
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                while (i < source.Length && source[i] is not '\r' and not '\n') Advance(source[i]);
                continue;
            }
            if (c == '(' && i + 1 < source.Length && source[i + 1] == '*')
            {
                // Comments nest: every "(*" raises the depth and every "*)" lowers it. An
                // unterminated comment is reported at its opening position.
                int startLine = line; int startColumn = column; int depth = 1;
                Advance('('); Advance('*');
                while (i < source.Length && depth > 0)
                {
                    if (source[i] == '(' && i + 1 < source.Length && source[i + 1] == '*') { Advance('('); Advance('*'); depth++; }
                    else if (source[i] == '*' && i + 1 < source.Length && source[i + 1] == ')') { Advance('*'); Advance(')'); depth--; }
                    else Advance(source[i]);
                }
                if (depth != 0) throw Syntax(new M2Token(M2TokenKind.End, string.Empty, startLine, startColumn), "Unterminated (* comment.");
                continue;
            }

            int tokenLine = line, tokenColumn = column, start = i;
            // char.IsLetter also admits non-ASCII letters, which Normalize later turns into
            // underscores.
            if (char.IsLetter(c) || c == '_')
            {
                Advance(c);
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_')) Advance(source[i]);
                tokens.Add(new M2Token(M2TokenKind.Identifier, source[start..i], tokenLine, tokenColumn));
            }
            else if (char.IsDigit(c))
            {
                Advance(c);
                while (i < source.Length && char.IsDigit(source[i])) Advance(source[i]);
                // A fraction is taken only when a digit follows the dot, so 1..5 lexes as 1, ..
                // and 5 for ranges.
                if (i + 1 < source.Length && source[i] == '.' && source[i + 1] != '.' && char.IsDigit(source[i + 1]))
                {
                    Advance('.');
                    while (i < source.Length && char.IsDigit(source[i])) Advance(source[i]);
                }
                // An exponent marker with an optional sign and digits extends the number; the
                // token text is passed into C as written.
                if (i < source.Length && source[i] is 'E' or 'e')
                {
                    Advance(source[i]);
                    if (i < source.Length && source[i] is '+' or '-') Advance(source[i]);
                    while (i < source.Length && char.IsDigit(source[i])) Advance(source[i]);
                }
                tokens.Add(new M2Token(M2TokenKind.Number, source[start..i], tokenLine, tokenColumn));
            }
            else if (c == '"')
            {
                // Inside a string, a doubled quote stands for one quote, and a backslash consumes
                // the next character so it cannot end the string.
                Advance(c);
                bool closed = false;
                while (i < source.Length)
                {
                    if (source[i] == '"')
                    {
                        Advance('"');
                        if (i < source.Length && source[i] == '"') { Advance('"'); continue; }
                        closed = true; break;
                    }
                    if (source[i] == '\\' && i + 1 < source.Length) { Advance(source[i]); Advance(source[i]); }
                    else Advance(source[i]);
                }
                if (!closed) throw Syntax(new M2Token(M2TokenKind.String, string.Empty, tokenLine, tokenColumn), "Unterminated string literal.");
                string body = source[start..i];
                // Re-escapes the body for C. "say ""hi""" becomes "say \"hi\"", and a source
                // backslash is doubled, so it appears literally in the C string.
                tokens.Add(new M2Token(M2TokenKind.String, "\"" + body[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal)
                    .Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"", tokenLine, tokenColumn));
            }
            else
            {
                // Two-character operators are checked before single characters, so ":=" is not
                // split into ':' and '='.
                string digraph = i + 1 < source.Length ? source.Substring(i, 2) : string.Empty;
                if (digraph is ":=" or ".." or "<=" or ">=" or "<>")
                {
                    Advance(source[i]); Advance(source[i]);
                    tokens.Add(new M2Token(M2TokenKind.Symbol, digraph, tokenLine, tokenColumn));
                }
                else if (";:,().[]|=<>+-*/#.".Contains(c, StringComparison.Ordinal))
                {
                    Advance(c);
                    tokens.Add(new M2Token(M2TokenKind.Symbol, c.ToString(), tokenLine, tokenColumn));
                }
                else throw Syntax(new M2Token(M2TokenKind.Symbol, c.ToString(), tokenLine, tokenColumn), $"Unsupported character '{c}'.");
            }
        }
        // The End sentinel marks the final position and stops EmitBlock and the Current clamp at
        // the input's end.
        tokens.Add(new M2Token(M2TokenKind.End, "<end>", line, column));
        return tokens;
    }

    /// <summary>
    /// Reads are clamped to the final End token, so looking past the input yields End instead of an
    /// index error.
    /// </summary>
    private M2Token Current => _tokens[Math.Min(_position, _tokens.Count - 1)];
    private M2Token Previous => _tokens[Math.Max(0, _position - 1)];
    private M2Token Peek(int offset) => _tokens[Math.Min(_position + offset, _tokens.Count - 1)];
    private M2Token Take() => _tokens[_position++];
    /// <summary>
    /// Compares token text case-insensitively whatever the kind, so keywords work in any case, for
    /// example while as WHILE.
    /// </summary>
    private bool Is(string text) => Current.Text.Equals(text, StringComparison.OrdinalIgnoreCase);
    private bool IsIdentifier() => Current.Kind == M2TokenKind.Identifier;
    private bool Match(string text)
    {
        if (!Is(text)) return false;
        _position++;
        return true;
    }
    /// <summary>
    /// Keywords are identifier tokens, so any keyword also satisfies this check.
    /// </summary>
    private M2Token ExpectIdentifier()
    {
        if (Current.Kind != M2TokenKind.Identifier) Error(Current, "Expected identifier.");
        return Take();
    }
    private void Expect(string text)
    {
        if (!Match(text)) Error(Current, $"Expected '{text}', found '{Current.Text}'.");
    }
    private void ExpectEnd()
    {
        if (Current.Kind != M2TokenKind.End) Error(Current, $"Unsupported trailing syntax '{Current.Text}'.");
    }
    private static bool IsWord(M2Token token, string word) => token.Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    private static void Error(M2Token token, string message) => throw Syntax(token, message);
    /// <summary>
    /// Every diagnostic has severity "Error" and carries the token's line and column; for End-kind
    /// tokens from Lex, that is the start position of the unterminated construct.
    /// </summary>
    private static LanguageSyntaxException Syntax(M2Token token, string message)
        => new(new LanguageDiagnostic(message, token.Line, token.Column, "Error"));
}
