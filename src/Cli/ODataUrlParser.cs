/*
 * Parses an OData request URL into path segments and query options, recording spans into the
 * source text rather than copied strings. The constructor sets up a one-token lookahead. Parse
 * reads path segments up to '?', then names each '&'-separated option and classifies it with
 * GetOptionKind. Each option value is either skipped opaquely or parsed into expressions or
 * $select/$expand projection items. Expressions use precedence climbing, with recursion bounded by
 * MaxDepth. All methods share current, previousEnd and the error list, and problems are recorded
 * as spans with messages instead of stopping the parse.
 */
namespace BraneNia.Cli;

internal ref struct ODataUrlParser
{
    /// <summary>
    /// Caps expression recursion and nested option-group depth; at the limit an expression becomes
    /// Missing with an error, and an option value is skipped without being parsed.
    /// </summary>
    private const int MaxDepth = 64;
    /// <summary>
    /// Selects the operator vocabulary. Search uses uppercase NOT/AND/OR and treats adjacent terms
    /// as an implicit AND-level operator. Apply adds "as" and "with", Compute adds "as", and Common
    /// has neither.
    /// </summary>
    private enum ExpressionMode { Common, Search, Apply, Compute }
    private readonly string text;
    private readonly int pathStart;
    private ODataUrlLexer lexer;
    /// <summary>
    /// One-token lookahead; only Advance and the opaque-value skip in ParseOption replace it.
    /// </summary>
    private ODataToken current;
    /// <summary>
    /// End offset of the last consumed token, used to close name and segment spans without
    /// including the lookahead token.
    /// </summary>
    private int previousEnd;
    /// <summary>
    /// Created on the first report, so an error-free parse allocates no list.
    /// </summary>
    private List<ODataUrlError>? errors;

    /// <summary>
    /// Reads comma-separated expressions and stops at the first non-comma, leaving the closing
    /// token to the caller. With allowDirection, a trailing asc or desc wraps its item in a Unary
    /// node whose operator span is the direction word, so "a desc,b" yields [Unary(desc, a), b].
    /// </summary>
    private ODataExpression[] ParseExpressionList(int depth, ExpressionMode mode, bool allowEmpty, bool allowDirection = false)
    {
        // Only an immediate ')' gives an empty list. A parenthesized group passes false, so "()"
        // yields one Missing item.
        if (allowEmpty && current.Kind == ODataTokenKind.Close) return Array.Empty<ODataExpression>();
        var values = new List<ODataExpression>();
        while (true)
        {
            var expression = ParseExpression(depth, mode);
            if (allowDirection && (AtWord("asc") || AtWord("desc")))
            {
                var direction = Advance().Span;
                expression = new ODataExpression(ODataExpressionKind.Unary,
                    new UrlSpan(expression.Span.Start, direction.End), direction, expression, null, null);
            }

            values.Add(expression);
            if (current.Kind != ODataTokenKind.Comma) break;
            Advance();
        }

        return values.ToArray();
    }

    /// <summary>
    /// Precedence climbing: operators of at least minimumPrecedence are folded into left, and the
    /// right side is parsed with precedence + 1 so equal operators associate to the left. For "a
    /// sub b sub c", the right call with minimum 7 stops at the second sub (6), giving (a sub b).
    /// The loop then adds c, giving ((a sub b) sub c).
    /// </summary>
    private ODataExpression ParseExpression(int depth, ExpressionMode mode, int minimumPrecedence = 1)
    {
        if (depth >= MaxDepth)
        {
            Report(current.Span, "The OData URL exceeds the supported nesting depth.");
            return Missing();
        }
        var left = ParseOperand(depth, mode);
        // A missing operand ends the expression without its own error; the caller decides whether
        // to report it.
        if (left.Kind == ODataExpressionKind.Missing) return left;

        while (true)
        {
            // Precedence 0, from an unknown word or a non-operator token, is below every minimum
            // and ends the loop.
            var (precedence, kind, adjacent) = GetOperator(mode);
            if (precedence < minimumPrecedence) break;

            // Adjacent search terms consume no token, so their operator span is the gap between
            // the two terms.
            var operatorSpan = adjacent ? new UrlSpan(left.Span.End, current.Span.Start) : Advance().Span;
            var right = ParseExpression(depth + 1, mode, precedence + 1);
            if (right.Kind == ODataExpressionKind.Missing) Report(operatorSpan, "Expected an expression after this operator.");
            // Max keeps the node covering the operator when the right side is a zero-width
            // Missing.
            left = new ODataExpression(kind, new UrlSpan(left.Span.Start, Math.Max(operatorSpan.End, right.Span.End)), operatorSpan, left, right, null);
            // Stops after a failed right side so the same position is not reported again.
            if (right.Kind == ODataExpressionKind.Missing) break;
        }

        return left;
    }

    private ODataExpression ParseOperand(int depth, ExpressionMode mode)
    {
        // In Search mode only uppercase NOT is a prefix, and '-' is not an operator there.
        var not = mode == ExpressionMode.Search ? "NOT" : "not";
        if (AtWord(not) || (mode != ExpressionMode.Search && current.Kind == ODataTokenKind.Minus))
        {
            var operatorToken = Advance();
            var operatorSpan = operatorToken.Span;
            // Uses minimum 9, so mul (7) and comparisons stop the operand but has/in (10) and '/'
            // (11) do not. Thus "not a eq b" becomes (not a) eq b, while "-a/b" becomes -(a/b).
            var operandExpression = ParseExpression(depth + 1, mode, 9);
            if (operandExpression.Kind == ODataExpressionKind.Missing) Report(operatorSpan, "Expected an expression after this operator.");
            return new ODataExpression(ODataExpressionKind.Unary,
                new UrlSpan(operatorSpan.Start, operandExpression.Span.End), operatorSpan, null, operandExpression, null);
        }

        if (current.Kind == ODataTokenKind.Open)
        {
            var openToken = Advance();
            var open = openToken.Span;
            var values = ParseExpressionList(depth + 1, mode, false);
            // Skips any leftover tokens before the matching ')' so CloseGroup can consume it.
            RecoverToClosingParenthesis();
            var close = CloseGroup(open);
            return new ODataExpression(ODataExpressionKind.Parenthesized,
                new UrlSpan(open.Start, close.End), open, null, null, values);
        }

        // Other tokens, such as ',' or ')', are left in place and give a Missing operand at the
        // current position.
        if (current.Kind is not (ODataTokenKind.Word or ODataTokenKind.Literal or ODataTokenKind.Placeholder)) return Missing();
        var operand = Advance();
        var kind = operand.Kind switch
        {
            ODataTokenKind.Literal => ODataExpressionKind.Literal,
            ODataTokenKind.Placeholder => ODataExpressionKind.Placeholder,
            _ when mode != ExpressionMode.Search && IsLiteral(operand.Span) => ODataExpressionKind.Literal,
            _ => ODataExpressionKind.Name
        };

        // A name with a literal token starting exactly at its end becomes one Literal node
        // spanning both; its operator span holds the name part.
        if (kind == ODataExpressionKind.Name && mode != ExpressionMode.Search &&
            current.Kind == ODataTokenKind.Literal && current.Span.Start == operand.Span.End)
        {
            var unit = Advance().Span;
            return new ODataExpression(ODataExpressionKind.Literal,
                new UrlSpan(operand.Span.Start, unit.End), operand.Span, null, null, null);
        }

        // Outside Search, a name followed by '(' is a call, and its argument list may be empty.
        if (kind == ODataExpressionKind.Name && mode != ExpressionMode.Search && current.Kind == ODataTokenKind.Open)
        {
            var openToken = Advance();
            var open = openToken.Span;
            var values = ParseExpressionList(depth + 1, mode, true);
            RecoverToClosingParenthesis();
            var close = CloseGroup(open);
            return new ODataExpression(ODataExpressionKind.Call,
                new UrlSpan(operand.Span.Start, close.End), operand.Span, null, null, values);
        }

        return new ODataExpression(kind, operand.Span, operand.Span, null, null, null);
    }

    /// <summary>
    /// Returns default (precedence 0) when the lookahead is not an operator. Adjacent is true only
    /// for implicit search conjunction.
    /// </summary>
    private (int Precedence, ODataExpressionKind Kind, bool Adjacent) GetOperator(ExpressionMode mode)
    {
        if (mode == ExpressionMode.Search)
        {
            if (AtWord("OR")) return (2, ODataExpressionKind.Binary, false);
            if (AtWord("AND")) return (3, ODataExpressionKind.Binary, false);
            // In Search mode, a term directly after another term binds like AND.
            return current.Kind is ODataTokenKind.Word or ODataTokenKind.Literal or ODataTokenKind.Placeholder or
                ODataTokenKind.Open ? (3, ODataExpressionKind.Binary, true) :
                default;
        }

        // '/' binds tightest (11), so member access groups before any other operator; ':' and '='
        // bind loosest (1) for lambda bodies and named arguments.
        if (current.Kind == ODataTokenKind.Slash) return (11, ODataExpressionKind.Member, false);
        if (current.Kind == ODataTokenKind.Colon) return (1, ODataExpressionKind.Lambda, false);
        if (current.Kind == ODataTokenKind.Equals) return (1, ODataExpressionKind.NamedArgument, false);
        if (current.Kind != ODataTokenKind.Word) return default;

        var word = current.Span.Slice(text);
        var precedence = WordPrecedence(word, mode);
        // An unrecognised word of up to 15 characters containing '%' is percent-decoded and
        // checked again, so "e%71" resolves to eq (4). The loop relies on each ReadCharacter call
        // reporting at least one used character, which also keeps the decoded length within the
        // 15-char buffer.
        if (precedence == 0 && word.Length <= 15 && word.Contains('%'))
        {
            Span<char> decoded = stackalloc char[15];
            var length = 0;
            var index = 0;
            while (index < word.Length)
            {
                decoded[length++] = ODataUrlLexer.ReadCharacter(word, index, out var used);
                index += used;
            }
            precedence = WordPrecedence(decoded[..length], mode);
        }

        return (precedence, ODataExpressionKind.Binary, false);
    }

    /// <summary>
    /// Exact-text keyword table where 0 means not an operator. The mode guards keep "as" and "with"
    /// as plain names outside Apply and Compute.
    /// </summary>
    private static int WordPrecedence(ReadOnlySpan<char> word, ExpressionMode mode) => word switch
    {
        "as" when mode is ExpressionMode.Apply or ExpressionMode.Compute => 1,
        "or" => 2,
        "and" => 3,
        "eq" or "ne" => 4,
        "with" when mode == ExpressionMode.Apply => 4,
        "ge" or "gt" or "le" or "lt" => 5,
        "add" or "sub" => 6,
        "mul" or "div" or "divby" or "mod" => 7,
        "has" or "in" => 10,
        _ => 0
    };

    private bool AtWord(string expected) =>
        current.Kind == ODataTokenKind.Word && ODataUrlSyntax.TextEquals(current.Span.Slice(text), expected);

    /// <summary>
    /// Only the first character is decoded; the keyword and GUID checks compare raw text, so a
    /// percent-encoded keyword stays a name.
    /// </summary>
    private bool IsLiteral(UrlSpan span)
    {
        var value = span.Slice(text);
        var first = ODataUrlLexer.ReadCharacter(value, 0, out _);
        return char.IsAsciiDigit(first) || first is '+' or '-' ||
            (first == '.' && value.Length > 1 && char.IsAsciiDigit(value[1])) ||
            value is "false" or "INF" or "NaN" or "null" or "true" ||
            (value.Length == 36 && Guid.TryParseExact(value, "D", out _));
    }

    /// <summary>
    /// Zero-width node at the lookahead start, so error spans point where the expression was
    /// expected.
    /// </summary>
    private ODataExpression Missing()
    {
        var span = new UrlSpan(current.Span.Start, current.Span.Start);
        return new ODataExpression(ODataExpressionKind.Missing, span, span, null, null, null);
    }

    /// <summary>
    /// previousEnd starts at the path start so the first span never reaches before it.
    /// </summary>
    public ODataUrlParser(string text)
    {
        this.text = text;
        pathStart = ODataUrlSyntax.FindPathStart(text.AsSpan());
        lexer = new ODataUrlLexer(text.AsSpan(), pathStart);
        current = lexer.Next();
        previousEnd = pathStart;
    }

    /// <summary>
    /// Unencoded slashes only separate path segments and are skipped. Each option name starts at
    /// the end of the preceding '?' or '&amp;'.
    /// </summary>
    public ODataUrlSyntax Parse()
    {
        var segments = new List<ODataPathSegment>();
        var options = new List<ODataQueryOption>();
        while (!AtEnd && current.Kind != ODataTokenKind.Question)
        {
            if (IsRawSlash) { Advance(); continue; }
            segments.Add(ParseSegment(false));
        }

        if (current.Kind == ODataTokenKind.Question)
        {
            var optionStart = Advance().Span.End;
            while (true)
            {
                options.Add(ParseOption(optionStart, false, 0));
                if (current.Kind != ODataTokenKind.Ampersand) break;
                optionStart = Advance().Span.End;
            }
        }

        return new ODataUrlSyntax(pathStart, segments, options, (IReadOnlyList<ODataUrlError>?)errors ?? Array.Empty<ODataUrlError>());
    }

    /// <summary>
    /// Collects tokens up to an unencoded '/', '(', '?' or end, so encoded slashes stay inside the
    /// segment. In projection mode it also stops at ',', '&amp;', ';' or ')', and leaves '(' for
    /// the caller as an option group instead of key arguments.
    /// </summary>
    private ODataPathSegment ParseSegment(bool projection)
    {
        var start = current.Span.Start;
        while (!AtEnd && !IsRawSlash && current.Kind is not (ODataTokenKind.Open or ODataTokenKind.Question)
            && !(projection && AtProjectionBoundary))
            Advance();
        // Max gives an empty span at start when no token was consumed.
        var span = new UrlSpan(start, Math.Max(start, previousEnd));
        if (projection || current.Kind != ODataTokenKind.Open) return new ODataPathSegment(span, null, null);

        var open = Advance().Span;
        // Key or function arguments in a path are parsed as Common expressions at depth 1 and may
        // be empty, as in "Fn()".
        var values = ParseExpressionList(1, ExpressionMode.Common, true);
        RecoverToClosingParenthesis();
        var close = CloseGroup(open);
        return new ODataPathSegment(span, new UrlSpan(open.Start, close.End), values);
    }

    /// <summary>
    /// A nested option accepts an encoded '=' before its value, while a top-level one needs a raw
    /// '='. Depth counts enclosing $expand option groups.
    /// </summary>
    private ODataQueryOption ParseOption(int start, bool nested, int depth)
    {
        var nameStart = Math.Max(start, current.Span.Start);
        while (!AtOptionBoundary(nested) && !IsOptionEquals(nested)) Advance();
        var name = new UrlSpan(nameStart, Math.Max(nameStart, previousEnd));
        var kind = GetOptionKind(name.Slice(text));
        if (!IsOptionEquals(nested))
        {
            // A name-only option with an empty name widens to the gap since start so it still
            // marks a position.
            if (name.Start == name.End) name = new UrlSpan(start, current.Span.Start);
            return new ODataQueryOption(name, null, kind);
        }

        if (kind == ODataOptionKind.Other)
        {
            var valueStart = current.Span.End;
            // Values of unknown options are not tokenized. The lexer jumps past them, so
            // previousEnd is reset to the new token start.
            current = lexer.NextAfterOpaqueValue(nested);
            previousEnd = current.Span.Start;
            return new ODataQueryOption(name, new UrlSpan(valueStart, current.Span.Start), kind);
        }

        var valueSpanStart = Advance().Span.End;
        ODataProjectionItem[]? projection = null;
        ODataExpression[]? expressions = null;
        // Past MaxDepth the value is not parsed, but SkipValue still consumes it, so the option
        // keeps its value span.
        if (depth < MaxDepth)
        {
            switch (kind)
            {
                case ODataOptionKind.Select:
                case ODataOptionKind.Expand:
                    projection = ParseProjection(valueSpanStart, depth + 1);
                    break;
                case ODataOptionKind.OrderBy:
                    expressions = ParseExpressionList(depth + 1, ExpressionMode.Common, false, true);
                    break;
                case ODataOptionKind.Compute:
                    expressions = ParseExpressionList(depth + 1, ExpressionMode.Compute, false);
                    break;
                case ODataOptionKind.Filter:
                case ODataOptionKind.Alias:
                case ODataOptionKind.Scalar:
                    expressions = new[] { ParseExpression(depth + 1, ExpressionMode.Common) };
                    break;
                case ODataOptionKind.Search:
                    expressions = new[] { ParseExpression(depth + 1, ExpressionMode.Search) };
                    break;
                case ODataOptionKind.Apply:
                    expressions = new[] { ParseExpression(depth + 1, ExpressionMode.Apply) };
                    break;
            }
        }

        // Consumes whatever the parse left, such as trailing text after a complete $filter, up to
        // the option boundary. Parentheses are counted so a ')' or ';' inside an inner group does
        // not end a nested value early.
        SkipValue(nested);
        return new ODataQueryOption(name, new UrlSpan(valueSpanStart, current.Span.Start), kind, projection, expressions);
    }

    /// <summary>
    /// Each item is slash-separated segments (encoded or not), an optional parenthesized option
    /// group, then anything skipped up to ',' or a boundary. An item's span runs from the end of
    /// the preceding '=' or ',' to the item's end.
    /// </summary>
    private ODataProjectionItem[] ParseProjection(int start, int depth)
    {
        var items = new List<ODataProjectionItem>();
        while (true)
        {
            var segments = new List<ODataPathSegment>();
            while (!AtProjectionBoundary && current.Kind is not (ODataTokenKind.Open or ODataTokenKind.Question))
            {
                if (current.Kind == ODataTokenKind.Slash) { Advance(); continue; }
                segments.Add(ParseSegment(true));
            }
            // The group's options receive depth, and their own projections add one more, so each
            // $expand nesting level moves one step toward MaxDepth.
            var options = current.Kind == ODataTokenKind.Open ? ParseOptionGroup(depth) : null;
            while (!AtProjectionBoundary) Advance();
            items.Add(new ODataProjectionItem(new UrlSpan(start, current.Span.Start), segments.ToArray(), options));
            if (current.Kind != ODataTokenKind.Comma) break;
            start = Advance().Span.End;
        }

        return items.ToArray();
    }

    private ODataOptionGroup ParseOptionGroup(int depth)
    {
        var open = Advance().Span;
        var optionStart = open.End;
        var options = new List<ODataQueryOption>();
        while (true)
        {
            options.Add(ParseOption(optionStart, true, depth));
            if (current.Kind != ODataTokenKind.Semicolon) break;
            optionStart = Advance().Span.End;
        }
        // Captured before CloseGroup advances, so the span ends at the ')' or, if unclosed, at the
        // stopping position; closed records which case occurred.
        var close = current.Span.Start;
        var closed = current.Kind == ODataTokenKind.Close;
        CloseGroup(open);
        return new ODataOptionGroup(new UrlSpan(open.End, close), options.ToArray(), closed);
    }

    private bool IsRawSlash
    {
        get
        {
            var token = current;
            return token.Kind == ODataTokenKind.Slash && !token.IsEncoded;
        }
    }

    /// <summary>
    /// A fragment ends parsing the same way as the end of text.
    /// </summary>
    private bool AtEnd => current.Kind is ODataTokenKind.End or ODataTokenKind.Fragment;

    private bool AtProjectionBoundary => AtOptionBoundary(true) || current.Kind is ODataTokenKind.Ampersand or ODataTokenKind.Comma;

    private bool AtOptionBoundary(bool nested)
    {
        if (AtEnd) return true;
        // Nested options end at ')' or ';', top-level ones at '&'.
        return nested ? (current.Kind is ODataTokenKind.Close or ODataTokenKind.Semicolon) : current.Kind == ODataTokenKind.Ampersand;
    }

    private bool IsOptionEquals(bool nested) => current.Kind == ODataTokenKind.Equals && (nested || !current.IsEncoded);

    private void SkipValue(bool nested)
    {
        var depth = 0;
        while (!AtEnd && (depth != 0 || !AtOptionBoundary(nested)))
        {
            // In a top-level value a ')' at depth 0 is not a boundary, so it is passed over
            // without changing depth.
            if (current.Kind == ODataTokenKind.Open) depth++;
            else if (current.Kind == ODataTokenKind.Close && depth > 0) depth--;
            Advance();
        }
    }

    /// <summary>
    /// Stops at the first ')' at its own level, or at '?', '&amp;', ';' or end, so recovery never
    /// crosses into the next option; inner pairs are skipped whole.
    /// </summary>
    private void RecoverToClosingParenthesis()
    {
        var depth = 0;
        while (!AtEnd && current.Kind is not (ODataTokenKind.Question or ODataTokenKind.Ampersand or ODataTokenKind.Semicolon))
        {
            if (current.Kind == ODataTokenKind.Close && depth == 0) break;
            if (current.Kind == ODataTokenKind.Open) depth++;
            else if (current.Kind == ODataTokenKind.Close) depth--;
            Advance();
        }
    }

    /// <summary>
    /// Otherwise reports at the opening parenthesis and returns a zero-width span at the lookahead,
    /// so the enclosing node ends there.
    /// </summary>
    private UrlSpan CloseGroup(UrlSpan opening)
    {
        if (current.Kind == ODataTokenKind.Close) return Advance().Span;
        Report(opening, "Missing closing parenthesis in the OData URL.");
        return new UrlSpan(current.Span.Start, current.Span.Start);
    }

    /// <summary>
    /// Consumption otherwise goes through here, so an unterminated token is reported once, when it
    /// is consumed.
    /// </summary>
    private ODataToken Advance()
    {
        var token = current;
        if (!token.IsClosed) Report(token.Span, "Unterminated literal or placeholder in the OData URL.");
        previousEnd = token.Span.End;
        current = lexer.Next();
        return token;
    }

    private void Report(UrlSpan span, string message)
    {
        // Keeps at most 20 errors; later reports are dropped.
        if ((errors?.Count ?? 0) >= 20) return;
        (errors ??= new List<ODataUrlError>()).Add(new ODataUrlError(span, message));
    }

    /// <summary>
    /// A name whose first decoded character is '@' is an alias. $top, $skip, $count, $levels and
    /// $index are scalars parsed as one Common expression, and anything else is Other and left
    /// unparsed.
    /// </summary>
    private static ODataOptionKind GetOptionKind(ReadOnlySpan<char> name)
    {
        if (!name.IsEmpty && ODataUrlLexer.ReadCharacter(name, 0, out _) == '@') return ODataOptionKind.Alias;
        if (ODataUrlSyntax.TextEquals(name, "$select")) return ODataOptionKind.Select;
        if (ODataUrlSyntax.TextEquals(name, "$expand")) return ODataOptionKind.Expand;
        if (ODataUrlSyntax.TextEquals(name, "$filter")) return ODataOptionKind.Filter;
        if (ODataUrlSyntax.TextEquals(name, "$orderby")) return ODataOptionKind.OrderBy;
        if (ODataUrlSyntax.TextEquals(name, "$compute")) return ODataOptionKind.Compute;
        if (ODataUrlSyntax.TextEquals(name, "$search")) return ODataOptionKind.Search;
        if (ODataUrlSyntax.TextEquals(name, "$apply")) return ODataOptionKind.Apply;
        if (ODataUrlSyntax.TextEquals(name, "$top") || ODataUrlSyntax.TextEquals(name, "$skip") ||
            ODataUrlSyntax.TextEquals(name, "$count") || ODataUrlSyntax.TextEquals(name, "$levels") ||
            ODataUrlSyntax.TextEquals(name, "$index")) return ODataOptionKind.Scalar;
        return ODataOptionKind.Other;
    }
}
