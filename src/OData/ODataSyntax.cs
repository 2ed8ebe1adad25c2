/*
 * Colours the text of an HTTP request file for an editor by cutting it into classified spans. Scan
 * walks the text line by line and carries state between lines: whether it is in the headers or the
 * body of the current request, the JSON nesting depth, and the target of a GET that continues over
 * indented lines. Each line becomes a heading, comment or directive, variable declaration, request
 * line, target continuation, header or JSON body. Targets go through ScanUrl and WordKind, and
 * bodies through ScanJson. Every span is then cut around {{...}} references, which get spans of
 * their own, and the whole list is sorted by start.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BraneNia.Cli;

namespace BraneNia.OData;

/// <summary>
/// Start is an offset into the whole scanned text, not into one line; End is exclusive, so a span
/// with Start 10 and Length 4 ends at 14.
/// </summary>
internal readonly struct ODataSyntaxSpan
{
    public ODataSyntaxSpan(int start, int length, ODataSyntaxKind kind)
    {
        Start = start;
        Length = length;
        Kind = kind;
    }

    public int Start { get; }
    public int Length { get; }
    public int End => Start + Length;
    public ODataSyntaxKind Kind { get; }
}

internal static class ODataSyntax
{
    /// <summary>
    /// At the request line the typed word is checked as a prefix of these names, so a partly typed
    /// method such as "PAT" is already coloured as a method.
    /// </summary>
    private static readonly string[] Methods = { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS" };
    /// <summary>
    /// Matches {{ then any non-brace characters, ending at }} or at the end of the line it is run
    /// on, so a reference still being typed, such as "{{host", is marked up to the line end.
    /// </summary>
    private static readonly Regex Reference = new Regex(@"\{\{[^{}]*(?:\}\}|$)", RegexOptions.Compiled);
    /// <summary>
    /// Matches only the identifier right after a leading @; Scan falls back to the lone @ when no
    /// identifier follows.
    /// </summary>
    private static readonly Regex Declaration = new Regex(@"^@[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);
    private static readonly Regex Directive = new Regex(@"^@name(?![A-Za-z0-9_])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored at the end of the text after the method. The version digits are optional, so a
    /// partly typed "HTTP/" or "HTTP/1." is still split off, and group 1 leaves out the whitespace
    /// before it.
    /// </summary>
    private static readonly Regex Version = new Regex(@"\s+(HTTP/(?:\d+(?:\.\d*)?)?)$", RegexOptions.Compiled);
    /// <summary>
    /// Unlike Version, this needs complete version digits; the lazy group 2 leaves a trailing "
    /// HTTP/1.1" to the version group, so group 2 is the bare target.
    /// </summary>
    private static readonly Regex RequestLine = new Regex(@"^(GET|POST|PUT|PATCH|DELETE|HEAD|OPTIONS)\s+(\S.*?)(?:\s+HTTP/(\d+(?:\.\d+)?))?$", RegexOptions.Compiled);

    /// <summary>
    /// Every heading also passes IsComment, so callers must test this first, as Scan does.
    /// </summary>
    public static bool IsHeading(string trimmed) => trimmed.StartsWith("###", StringComparison.Ordinal);
    public static bool IsComment(string trimmed) => trimmed.StartsWith("#", StringComparison.Ordinal)
        || trimmed.StartsWith("//", StringComparison.Ordinal);
    /// <summary>
    /// Scan uses this inside a body, where a line starting with "#" is left to the JSON scan rather
    /// than taken as a comment.
    /// </summary>
    public static bool IsLineComment(string trimmed) => trimmed.StartsWith("//", StringComparison.Ordinal);
    /// <summary>
    /// Parameters after ';' are dropped before comparing, so "application/problem+json;
    /// charset=utf-8" yields "application/problem+json", which matches through the +json suffix.
    /// </summary>
    public static bool IsJsonMediaType(string value)
    {
        int separator = value.IndexOf(';');
        string type = (separator < 0 ? value : value.Substring(0, separator)).Trim();
        return type.Equals("application/json", StringComparison.OrdinalIgnoreCase)
            || type.EndsWith("+json", StringComparison.OrdinalIgnoreCase);
    }
    public static bool IsNameDirective(string comment) => Directive.IsMatch(comment);
    public static bool IsIfDirective(string value) => value.StartsWith("@if", StringComparison.Ordinal)
        && (value.Length == 3 || (!char.IsLetterOrDigit(value[3]) && value[3] != '_'));
    public static bool IsAssertDirective(string value) => value.StartsWith("@assert", StringComparison.Ordinal)
        && (value.Length == 7 || (!char.IsLetterOrDigit(value[7]) && value[7] != '_'));
    public static Match MatchRequestLine(string trimmed) => RequestLine.Match(trimmed);

    /// <summary>
    /// Decides whether a line continues the target of a multi-line GET whose previous part is
    /// previous. indentation is the line's leading whitespace length, queryIndentation is the
    /// indentation of the request line or of the last option line, and hasQuery says the target
    /// already holds a query. startsOption is set for an indented line starting with '?' when there
    /// is no query yet, or '&amp;' when there is one. separate is false for option lines, after a
    /// last token of kind Open, Slash, Semicolon, Comma, Equals or Colon, and before a first token
    /// of kind Question, Ampersand, Comma, Equals, Colon or Close.
    /// </summary>
    public static bool TryContinueTarget(string previous, string trimmed, int indentation,
        int queryIndentation, bool hasQuery, out bool startsOption, out bool separate)
    {
        separate = startsOption = false;
        // Blank and comment lines never continue a target.
        if (trimmed.Length == 0 || IsComment(trimmed)) return false;
        char lead = trimmed[0];
        startsOption = indentation > 0 && lead == (hasQuery ? '&' : '?');
        if (!startsOption)
        {
            // A plain line continues only inside a query. It must not start with '&' or '?', and
            // it must be indented deeper than queryIndentation. The one exception is a ')' at
            // exactly that indentation, such as the line closing a bracketed group.
            if (!hasQuery || lead == '&' || lead == '?' || indentation <= queryIndentation
                && (lead != ')' || indentation != queryIndentation)) return false;
            // A line that is itself a full request line starts a new request instead.
            if (MatchRequestLine(trimmed).Success) return false;
        }
        // Only the last two tokens of the previous part matter: the last one decides how that part
        // ends, and the one before it names the word in front of a final Open token.
        var scanner = new ODataUrlLexer(previous.AsSpan(), 0);
        ODataToken last = scanner.Next(), beforeLast = default;
        for (ODataToken token = scanner.Next(); token.Kind != ODataTokenKind.End; token = scanner.Next())
        {
            beforeLast = last;
            last = token;
        }
        // A last token that the lexer reports as not closed, or a fragment, ends the target here.
        if (!last.IsClosed || last.Kind == ODataTokenKind.Fragment) return false;
        int at = trimmed.IndexOf(':');
        // A "Name: value" line with a valid header name before the colon is taken as a header. The
        // exception is when previous ends with an Open token right after "any" or "all", as when a
        // lambda such as "any(d: ..." is split after the parenthesis.
        if (!startsOption && at > 0 && IsHeaderName(trimmed.Substring(0, at).TrimEnd())
            && (last.Kind != ODataTokenKind.Open
            || (!beforeLast.Span.Slice(previous).SequenceEqual("all".AsSpan())
            && !beforeLast.Span.Slice(previous).SequenceEqual("any".AsSpan())))) return false;
        var nextScanner = new ODataUrlLexer(trimmed.AsSpan(), 0);
        ODataToken continuation = nextScanner.Next();
        // An Open token starting this line counts as separate only when previous ends in an
        // operator word such as "and"; otherwise it joins the last word.
        separate = !startsOption && last.Kind != ODataTokenKind.Open
            && last.Kind != ODataTokenKind.Slash && last.Kind != ODataTokenKind.Semicolon
            && last.Kind != ODataTokenKind.Comma && last.Kind != ODataTokenKind.Equals
            && last.Kind != ODataTokenKind.Colon && continuation.Kind != ODataTokenKind.Question
            && continuation.Kind != ODataTokenKind.Ampersand && continuation.Kind != ODataTokenKind.Comma
            && continuation.Kind != ODataTokenKind.Equals && continuation.Kind != ODataTokenKind.Colon
            && continuation.Kind != ODataTokenKind.Close
            && (continuation.Kind != ODataTokenKind.Open
            || IsUrlOperator(last.Span.Slice(previous)));
        return true;
    }

    /// <summary>
    /// True when the target holds a '?' outside {{...}} references and quoted literals and before
    /// any '#'. For example, "{{base}}/People?$top=2" is true, while "People('a?b')" and
    /// "People#x?y" are false, and an unclosed "{{" stops the search with false.
    /// </summary>
    public static bool HasTargetQuery(string target)
    {
        if (target.IndexOf('?') < 0) return false;
        char quote = '\0';
        for (int i = 0; i < target.Length; i++)
        {
            char c = target[i];
            if (c == '{' && i + 1 < target.Length && target[i + 1] == '{')
            {
                int end = target.IndexOf("}}", i + 2, StringComparison.Ordinal);
                if (end < 0) return false;
                // Lands on the second '}' of "}}", so the loop's i++ moves past the reference.
                i = end + 1;
            }
            else if (c == quote) quote = '\0';
            else if (quote == '\0')
            {
                // A quote opens a literal that only the same quote character closes; '?' and '#'
                // inside it are ignored.
                if (c == '"' || c == '\'') quote = c;
                else if (c == '?') return true;
                else if (c == '#') return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the spans sorted by start. With classifyUrl false, a request target is one
    /// RequestTarget span instead of lexed tokens. Null text throws, and empty text gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<ODataSyntaxSpan> Scan(string text, bool classifyUrl = true)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        var list = new List<ODataSyntaxSpan>();
        // Per-request state, reset by each heading. inHeader runs from the request line to the
        // first blank line, after which body is set. pendingJson waits for the first non-empty
        // body line, and jsonMultiLine turns on the JSON scan. jsonContinuation becomes true once
        // ScanJson reports the value finished; from then on, later body lines get no JSON spans.
        bool inHeader = false, body = false, jsonMultiLine = false, pendingJson = true, jsonContinuation = false;
        // A non-JSON Content-Type turns this off, after which "//" lines in the body are no longer
        // comments.
        bool jsonComments = true;
        // previousMultiLineGet stays true while lines after a GET request line may still continue
        // its target. inTarget says the target so far has a query, targetBeforeLine holds its last
        // part, and targetAccessIndent is the indentation that continuation lines are measured
        // against.
        bool inTarget = false, previousMultiLineGet = false;
        string targetBeforeLine = "";
        int jsonDepth = 0, offset = 0, targetAccessIndent = 0;
        while (offset < text.Length)
        {
            int nextOffset = offset;
            while (nextOffset < text.Length && text[nextOffset] != '\r' && text[nextOffset] != '\n') nextOffset++;
            string raw = text.Substring(offset, nextOffset - offset);
            int leadingTrimmed = 0;
            while (leadingTrimmed < raw.Length && char.IsWhiteSpace(raw[leadingTrimmed])) leadingTrimmed++;
            int trailingTrimmed = raw.Length;
            while (trailingTrimmed > leadingTrimmed && char.IsWhiteSpace(raw[trailingTrimmed - 1])) trailingTrimmed--;
            // leadingTrimmed and trailingTrimmed stay indices into raw, so every AddLine position
            // below is a raw index.
            string trimmed = raw.Substring(leadingTrimmed, trailingTrimmed - leadingTrimmed);
            // Spans of this line, in absolute offsets. They are held back so they can be cut
            // around references before joining the result; zero-length spans are dropped.
            var pending = new List<ODataSyntaxSpan>();
            void AddLine(int at, int count, ODataSyntaxKind kind)
            {
                if (count > 0) pending.Add(new ODataSyntaxSpan(offset + at, count, kind));
            }
            // A heading starts a new request, so every per-request flag goes back to its initial
            // value.
            if (IsHeading(trimmed))
            {
                AddLine(leadingTrimmed, trimmed.Length, ODataSyntaxKind.Heading);
                inHeader = body = false; jsonMultiLine = jsonContinuation = inTarget = previousMultiLineGet = false;
                jsonComments = pendingJson = true;
                jsonDepth = 0;
            }
            else if (body && jsonComments && IsLineComment(trimmed))
            {
                // Checked before the JSON scan, so a "//" line inside a JSON value is a comment
                // and doesn't change the nesting depth.
                AddLine(leadingTrimmed, trimmed.Length, ODataSyntaxKind.Comment);
            }
            else if (body)
            {
                if (trimmed.Length > 0 && pendingJson)
                {
                    // Only the first non-empty body line decides: '{' or '[' starts JSON, but "{{"
                    // is a reference, not an object.
                    if ((trimmed[0] == '{' && !trimmed.StartsWith("{{", StringComparison.Ordinal)) || trimmed[0] == '[') jsonMultiLine = true;
                    pendingJson = false;
                }
                // ScanJson also gets the whole text, so it can look past the line end for the ':'
                // after a property name.
                if (jsonMultiLine && !jsonContinuation && trimmed.Length > 0)
                    jsonContinuation = ScanJson(raw, text, offset, AddLine, ref jsonDepth);
            }
            else if (trimmed.Length == 0)
            {
                // The first blank line after the request line and headers starts the body; any
                // blank line also ends a multi-line target.
                if (inHeader) body = true;
                previousMultiLineGet = false;
            }
            else if (IsComment(trimmed))
            {
                // Skips the '#' or '//' marker and the whitespace after it; value is the comment
                // text that directives are matched against.
                int markerLen = trimmed[0] == '#' ? 1 : 2, start = leadingTrimmed + markerLen;
                int valueStart = start;
                while (valueStart < trailingTrimmed && char.IsWhiteSpace(raw[valueStart])) valueStart++;
                string value = raw.Substring(valueStart, trailingTrimmed - valueStart);
                Match directive = Directive.Match(value);
                // Directives are only recognised outside headers, tested in the order @if,
                // @assert, @name. For "# @name getPeople", the "# " stays a comment, "@name"
                // becomes NameDirective and " getPeople" is a comment again.
                if (!inHeader && IsIfDirective(value))
                {
                    AddLine(leadingTrimmed, valueStart - leadingTrimmed, ODataSyntaxKind.Comment);
                    AddLine(valueStart, 3, ODataSyntaxKind.IfDirective);
                    AddLine(valueStart + 3, trailingTrimmed - valueStart - 3, ODataSyntaxKind.Comment);
                }
                else if (!inHeader && IsAssertDirective(value))
                {
                    AddLine(leadingTrimmed, valueStart - leadingTrimmed, ODataSyntaxKind.Comment);
                    AddLine(valueStart, 7, ODataSyntaxKind.AssertDirective);
                    AddLine(valueStart + 7, trailingTrimmed - valueStart - 7, ODataSyntaxKind.Comment);
                }
                else if (!inHeader && directive.Success)
                {
                    AddLine(leadingTrimmed, valueStart - leadingTrimmed, ODataSyntaxKind.Comment);
                    AddLine(valueStart, directive.Length, ODataSyntaxKind.NameDirective);
                    AddLine(valueStart + directive.Length, trailingTrimmed - valueStart - directive.Length, ODataSyntaxKind.Comment);
                }
                else
                {
                    AddLine(leadingTrimmed, trimmed.Length, ODataSyntaxKind.Comment);
                }
            }
            else if (!inHeader && trimmed[0] == '@')
            {
                // Only the "@host" part of a declaration such as "@host = x" is coloured; the
                // value gets spans only from references.
                Match declaration = Declaration.Match(trimmed);
                AddLine(leadingTrimmed, declaration.Success ? declaration.Length : 1, ODataSyntaxKind.VariableDeclaration);
            }
            else if (!inHeader)
            {
                // Any other first line outside headers is the request line and starts the header
                // section, even when its first word is not a known method.
                inHeader = true;
                int methodStart = leadingTrimmed;
                int methodEnd = leadingTrimmed;
                while (methodEnd < trailingTrimmed && !char.IsWhiteSpace(raw[methodEnd])) methodEnd++;
                string method = raw.Substring(methodStart, methodEnd - methodStart);
                Match request = RequestLine.Match(trimmed);
                // Only a complete GET request line can continue over later lines. Its target is
                // kept for TryContinueTarget, and the request line's indentation is the first
                // measure for continuation lines.
                previousMultiLineGet = request.Success && method == "GET";
                targetBeforeLine = previousMultiLineGet ? request.Groups[2].Value : "";
                inTarget = previousMultiLineGet && HasTargetQuery(targetBeforeLine);
                targetAccessIndent = leadingTrimmed;
                if (Array.Exists(Methods, supported => supported.StartsWith(method, StringComparison.Ordinal)))
                {
                    AddLine(leadingTrimmed, method.Length, ODataSyntaxKind.HttpMethod);
                    int targetStart = methodEnd;
                    while (targetStart < trailingTrimmed && char.IsWhiteSpace(raw[targetStart])) targetStart++;
                    int targetEnd = trailingTrimmed;
                    Match version = Version.Match(raw.Substring(methodEnd, trailingTrimmed - methodEnd));
                    if (version.Success)
                    {
                        // Version's Index is relative to methodEnd. Math.Max covers a line with no
                        // target, as in "GET HTTP/1.1": the match starts before targetStart, so
                        // the target becomes empty.
                        targetEnd = Math.Max(targetStart, methodEnd + version.Index);
                        AddLine(methodEnd + version.Groups[1].Index, version.Groups[1].Length, ODataSyntaxKind.HttpVersion);
                    }
                    while (targetEnd > targetStart && char.IsWhiteSpace(raw[targetEnd - 1])) targetEnd--;
                    if (classifyUrl) ScanUrl(raw.AsSpan(targetStart, targetEnd - targetStart), targetStart, false, AddLine);
                    else AddLine(targetStart, targetEnd - targetStart, ODataSyntaxKind.RequestTarget);
                }
            }
            else if (previousMultiLineGet && TryContinueTarget(targetBeforeLine, trimmed, leadingTrimmed,
                targetAccessIndent, inTarget, out bool startsTargetOption, out bool separateOption))
            {
                // Continuation lines are lexed as query text, and this line becomes the previous
                // part for the next check; an option line also becomes the new indentation
                // measure.
                if (classifyUrl) ScanUrl(trimmed.AsSpan(), leadingTrimmed, true, AddLine);
                else AddLine(leadingTrimmed, trimmed.Length, ODataSyntaxKind.RequestTarget);
                inTarget = true;
                if (startsTargetOption) targetAccessIndent = leadingTrimmed;
                targetBeforeLine = trimmed;
            }
            else
            {
                // Any other header-section line ends a multi-line target.
                previousMultiLineGet = false;
                int colon = raw.IndexOf(':');
                if (colon > 0)
                {
                    int nameEnd = colon;
                    while (nameEnd > leadingTrimmed && char.IsWhiteSpace(raw[nameEnd - 1])) nameEnd--;
                    AddLine(leadingTrimmed, nameEnd - leadingTrimmed, ODataSyntaxKind.HeaderName);
                    int valueStart = colon + 1;
                    while (valueStart < trailingTrimmed && char.IsWhiteSpace(raw[valueStart])) valueStart++;
                    AddLine(valueStart, trailingTrimmed - valueStart, ODataSyntaxKind.HeaderValue);
                    // Content-Type switches both the JSON scan and JSON comments on or off for the
                    // body. Even when they are off, a body starting with '{' or '[' is still
                    // scanned as JSON through pendingJson.
                    if (nameEnd > leadingTrimmed && raw.Substring(leadingTrimmed, nameEnd - leadingTrimmed)
                        .Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        jsonComments = jsonMultiLine = IsJsonMediaType(raw.Substring(valueStart, trailingTrimmed - valueStart));
                }
                else if (colon < 0 && IsHeaderName(trimmed))
                    AddLine(leadingTrimmed, trimmed.Length, ODataSyntaxKind.HeaderName);
            }

            // References are found in every kind of line, and each pending span is cut around them
            // in order. A HeaderValue span over "Bearer {{token}}" keeps only "Bearer ", and the
            // reference gets its own VariableReference span, even where no other span covered it.
            MatchCollection references = Reference.Matches(raw);
            foreach (ODataSyntaxSpan span in pending)
            {
                int position = span.Start;
                foreach (Match reference in references)
                {
                    int referenceStart = offset + reference.Index, referenceEnd = referenceStart + reference.Length;
                    if (referenceEnd <= position) continue;
                    if (referenceStart >= span.End) break;
                    if (referenceStart > position) list.Add(new ODataSyntaxSpan(position, referenceStart - position, span.Kind));
                    position = Math.Min(span.End, referenceEnd);
                }
                if (position < span.End) list.Add(new ODataSyntaxSpan(position, span.End - position, span.Kind));
            }
            foreach (Match reference in references)
                list.Add(new ODataSyntaxSpan(offset + reference.Index, reference.Length, ODataSyntaxKind.VariableReference));
            offset = nextOffset;
            // A CR LF pair, a lone CR or a lone LF each count as one line break.
            if (offset < text.Length && text[offset] == '\r') offset++;
            if (offset < text.Length && text[offset] == '\n') offset++;
        }
        // Spans of a line are added before its references, so sorting by start puts them back in
        // text order.
        list.Sort((left, right) => left.Start.CompareTo(right.Start));
        return list.AsReadOnly();
    }

    /// <summary>
    /// Lexes a target part and colours each token. query turns on at the first '?' or '&amp;' token
    /// and stays on, and one token of lookahead lets WordKind see whether an Open token follows.
    /// offset is the part's position in its line.
    /// </summary>
    private static void ScanUrl(ReadOnlySpan<char> source, int offset, bool query,
        Action<int, int, ODataSyntaxKind> add)
    {
        var lexer = new ODataUrlLexer(source, 0);
        ODataToken next;
        for (ODataToken token = lexer.Next(); token.Kind != ODataTokenKind.End; token = next)
        {
            next = lexer.Next();
            ReadOnlySpan<char> span = source.Slice(token.Span.Start, token.Span.End - token.Span.Start);
            if (token.Kind == ODataTokenKind.Question || token.Kind == ODataTokenKind.Ampersand) query = true;
            ODataSyntaxKind kind = token.Kind switch
            {
                ODataTokenKind.Word => WordKind(span, next.Kind, query),
                ODataTokenKind.Literal => ODataSyntaxKind.UrlString,
                ODataTokenKind.Placeholder => ODataSyntaxKind.RequestTarget,
                ODataTokenKind.Fragment => ODataSyntaxKind.Comment,
                _ => ODataSyntaxKind.UrlPunctuation,
            };
            add(offset + token.Span.Start, span.Length, kind);
        }
    }

    /// <summary>
    /// Tests run in this order: "$" or "@" prefix, fixed literals, operators (only in a query),
    /// functions, numbers, and otherwise a path segment or query value. In "?$filter=Age gt 3" that
    /// gives a keyword, a value, an operator and a number. A word before an Open token is a
    /// function anywhere in a query, but in a path only when it contains a dot.
    /// </summary>
    private static ODataSyntaxKind WordKind(ReadOnlySpan<char> word, ODataTokenKind next, bool query)
    {
        int ignored;
        char first = ODataUrlLexer.ReadCharacter(word, 0, out ignored);
        if (first == '$' || first == '@') return ODataSyntaxKind.UrlKeyword;
        if (word.SequenceEqual("asc".AsSpan()) || word.SequenceEqual("desc".AsSpan())
            || word.SequenceEqual("false".AsSpan()) || word.SequenceEqual("null".AsSpan())
            || word.SequenceEqual("true".AsSpan())) return ODataSyntaxKind.UrlKeyword;
        if (query && IsUrlOperator(word)) return ODataSyntaxKind.UrlOperator;
        if (next == ODataTokenKind.Open && (query || word.IndexOf('.') >= 0)) return ODataSyntaxKind.UrlFunction;
        if (first >= '0' && first <= '9' || first == '+' || first == '-') return ODataSyntaxKind.UrlNumber;
        return query ? ODataSyntaxKind.RequestTarget : ODataSyntaxKind.UrlPath;
    }

    /// <summary>
    /// Case-sensitive operator words. Switching on the length first, then on one distinguishing
    /// letter (the last one for three-letter words), leaves at most three comparisons per word.
    /// </summary>
    private static bool IsUrlOperator(ReadOnlySpan<char> word) => word.Length switch
    {
        2 => word[0] == 'a' && word.SequenceEqual("as".AsSpan()) || word[0] == 'e' && word.SequenceEqual("eq".AsSpan())
            || word[0] == 'g' && (word.SequenceEqual("ge".AsSpan()) || word.SequenceEqual("gt".AsSpan()))
            || word[0] == 'i' && word.SequenceEqual("in".AsSpan())
            || word[0] == 'l' && (word.SequenceEqual("le".AsSpan()) || word.SequenceEqual("lt".AsSpan()))
            || word[0] == 'n' && word.SequenceEqual("ne".AsSpan())
            || word[0] == 'o' && word.SequenceEqual("or".AsSpan()),
        3 => word[2] switch
        {
            'd' => word.SequenceEqual("add".AsSpan()) || word.SequenceEqual("and".AsSpan())
                || word.SequenceEqual("mod".AsSpan()),
            'v' => word.SequenceEqual("div".AsSpan()),
            's' => word.SequenceEqual("has".AsSpan()),
            'l' => word.SequenceEqual("mul".AsSpan()),
            't' => word.SequenceEqual("not".AsSpan()),
            'b' => word.SequenceEqual("sub".AsSpan()),
            _ => false,
        },
        5 => word.SequenceEqual("divby".AsSpan()),
        _ => false,
    };

    /// <summary>
    /// Colours one body line and carries the bracket depth across lines through depth. It returns
    /// true, marking the JSON value finished, when a closing bracket brings depth to zero or below,
    /// or when the line ends at depth zero. Words other than true, false and null, whitespace and
    /// other characters get no span.
    /// </summary>
    private static bool ScanJson(string line, string text, int offset, Action<int, int, ODataSyntaxKind> add, ref int depth)
    {
        int i = 0;
        while (i < line.Length)
        {
            int start = i++;
            char c = line[start];
            // {{...}} references are skipped here and coloured by Scan; one without "}}" runs to
            // the line end.
            if (c == '{' && i < line.Length && line[i] == '{')
            {
                int end = line.IndexOf("}}", i + 1, StringComparison.Ordinal);
                i = end < 0 ? line.Length : end + 2;
            }
            else if (c == '"')
            {
                // A backslash skips the next character, so an escaped quote doesn't close the
                // string; an unclosed string runs to the line end.
                bool closed = false;
                while (i < line.Length)
                {
                    char current = line[i++];
                    if (current == '\\' && i < line.Length) i++;
                    else if (current == '"') { closed = true; break; }
                }
                // Looks for ':' past whitespace in the whole text, not just this line, so a key
                // whose colon is on the next line is still a property.
                int after = offset + i;
                while (after < text.Length && char.IsWhiteSpace(text[after])) after++;
                if (closed && after < text.Length && text[after] == ':') add(start, i - start, ODataSyntaxKind.JsonProperty);
                else AddJsonStringSpans(line, start, i, add);
            }
            else if (c == '-' || c >= '0' && c <= '9')
            {
                // Accepts a loose run of digits, signs, '.' and exponent letters, so "-1.5e+3" is
                // one number span.
                while (i < line.Length && (line[i] >= '0' && line[i] <= '9' || line[i] == '+' || line[i] == '-'
                    || line[i] == '.' || line[i] == 'E' || line[i] == 'e')) i++;
                add(start, i - start, ODataSyntaxKind.JsonNumber);
            }
            else if (char.IsLetter(c))
            {
                while (i < line.Length && char.IsLetterOrDigit(line[i])) i++;
                string word = line.Substring(start, i - start);
                if (word == "true" || word == "false" || word == "null")
                    add(start, i - start, ODataSyntaxKind.JsonKeyword);
            }
            else if (c == ',' || c == ':' || c == '[' || c == ']' || c == '{' || c == '}')
            {
                add(start, 1, ODataSyntaxKind.JsonPunctuation);
                if (c == '[' || c == '{') depth++;
                if ((c == ']' || c == '}') && --depth <= 0) return true;
            }
        }
        return depth == 0;
    }

    private static void AddJsonStringSpans(string line, int start, int end, Action<int, int, ODataSyntaxKind> add)
    {
        int current = start;
        for (int i = start + 1; i + 1 < end; i++)
        {
            if (line[i] != '\\') continue;
            add(current, i - current, ODataSyntaxKind.JsonString);
            int length = line[i + 1] == 'u' && i + 6 <= end && Uri.IsHexDigit(line[i + 2])
                && Uri.IsHexDigit(line[i + 3]) && Uri.IsHexDigit(line[i + 4]) && Uri.IsHexDigit(line[i + 5]) ? 6 : 2;
            add(i, length, ODataSyntaxKind.JsonEscape);
            i += length - 1;
            current = i + 1;
        }
        add(current, end - current, ODataSyntaxKind.JsonString);
    }

    /// <summary>
    /// Checks the token characters allowed in an HTTP header name; an empty value is not a name.
    /// </summary>
    internal static bool IsHeaderName(string value)
    {
        foreach (char c in value)
            if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9'
                || "!#$%&'*+-.^_`|~".IndexOf(c) >= 0)) return false;
        return value.Length > 0;
    }
}
