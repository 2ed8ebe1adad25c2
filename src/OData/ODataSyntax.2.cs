/*
 * Classifies request-document text line by line into start-sorted spans for highlighting. Scan
 * keeps flags across lines for whether a request line has been seen, whether a GET target may
 * continue onto following lines, whether that target has a query, and whether the body after the
 * first blank line has begun; a '###' heading resets them all. Target text goes through ScanUrl
 * and WordKind over ODataUrlLexer tokens, and JSON bodies go through ScanJson. '{{...}}'
 * references are cut out of every token and emitted as their own spans. TryContinueTarget decides
 * whether a line extends the previous target line.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BraneNia.Cli;

namespace BraneNia.OData
{
    /// <summary>
    /// Half-open range [Start, End) of absolute offsets into the scanned text, with its
    /// classification.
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
        /// Used as a prefix list: a first word that is any prefix of these, such as 'PA' while
        /// typing, is still colored as a method.
        /// </summary>
        private static readonly string[] Methods = { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS" };
        /// <summary>
        /// Matches '{{' up to '}}' with no braces inside; an unclosed reference runs to the end of
        /// the line, so '{{na' is still a reference while it is being typed.
        /// </summary>
        private static readonly Regex Reference = new Regex(@"\{\{[^{}]*(?:\}\}|$)", RegexOptions.Compiled);
        private static readonly Regex Declaration = new Regex(@"^@[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);
        private static readonly Regex Directive = new Regex(@"^@name(?![A-Za-z0-9_])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Also matches partial forms such as 'HTTP/' or 'HTTP/1.', so a version being typed is
        /// split from the target.
        /// </summary>
        private static readonly Regex Version = new Regex(@"\s+(HTTP/(?:\d+(?:\.\d*)?)?)$", RegexOptions.Compiled);
        /// <summary>
        /// Group 2 is the target, lazy so a trailing version is not absorbed; group 3 is the
        /// version digits. The target must start with a non-space.
        /// </summary>
        private static readonly Regex RequestLine = new Regex(
            @"^(GET|POST|PUT|PATCH|DELETE|HEAD|OPTIONS)\s+(\S.*?)(?:\s+HTTP/(\d+(?:\.\d+)?))?$",
            RegexOptions.Compiled);

        public static bool IsHeading(string trimmed) => trimmed.StartsWith("###", StringComparison.Ordinal);

        /// <summary>
        /// Headings start with '#' too, so callers must test IsHeading first.
        /// </summary>
        public static bool IsComment(string trimmed) =>
            trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal);

        public static bool IsLineComment(string trimmed) => trimmed.StartsWith("//", StringComparison.Ordinal);

        /// <summary>
        /// Parameters after ';' are ignored: 'application/json; charset=utf-8' and
        /// 'application/problem+json' count, 'text/plain' does not.
        /// </summary>
        public static bool IsJsonMediaType(string value)
        {
            var separator = value.IndexOf(';');
            var type = (separator < 0 ? value : value.Substring(0, separator)).Trim();
            return type.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
                   type.EndsWith("+json", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNameDirective(string comment) => Directive.IsMatch(comment);

        public static bool IsIfDirective(string value) =>
            value.StartsWith("@if", StringComparison.Ordinal) &&
            (value.Length == 3 || (!char.IsLetterOrDigit(value[3]) && value[3] != '_'));

        public static bool IsAssertDirective(string value) =>
            value.StartsWith("@assert", StringComparison.Ordinal) &&
            (value.Length == 7 || (!char.IsLetterOrDigit(value[7]) && value[7] != '_'));

        public static Match MatchRequestLine(string trimmed) => RequestLine.Match(trimmed);

        /// <summary>
        /// Decides whether trimmed, at the given indentation, continues the previous target line.
        /// An indented line starting with '?' (no query yet) or '&amp;' (query present) starts a
        /// new option. Any other line continues only inside an existing query, more indented than
        /// queryIndentation or a ')' at the same indentation, and never when it is itself a request
        /// line. separate is set only for continuations that do not join the previous token
        /// directly.
        /// </summary>
        public static bool TryContinueTarget(
            string previous,
            string trimmed,
            int indentation,
            int queryIndentation,
            bool hasQuery,
            out bool startsOption,
            out bool separate)
        {
            separate = startsOption = false;
            if (trimmed.Length == 0 || IsComment(trimmed))
                return false;

            var first = trimmed[0];
            startsOption = indentation > 0 && first == (hasQuery ? '&' : '?');
            // With a query at indentation 0, '  and x eq 1' can continue, while 'Accept: x' at
            // indentation 0, a '&' line without a query, or 'GET /x' all return false.
            if (!startsOption &&
                (!hasQuery || first is '&' or '?' || indentation <= queryIndentation &&
                    (first != ')' || indentation != queryIndentation) ||
                 MatchRequestLine(trimmed).Success))
            {
                return false;
            }

            // Lexes the previous line to find its last and second-to-last tokens; penultimate
            // stays default when the line has a single token.
            var previousLexer = new ODataUrlLexer(previous.AsSpan());
            var penultimate = default(ODataToken);
            var last = previousLexer.Next();
            for (var token = previousLexer.Next(); token.Kind != ODataTokenKind.End; token = previousLexer.Next())
            {
                penultimate = last;
                last = token;
            }

            // An unclosed last token or a fragment ends the target.
            if (!last.IsClosed || last.Kind == ODataTokenKind.Fragment)
                return false;

            var colon = trimmed.IndexOf(':');
            // A 'Name: value' line is a header and ends the target, unless the previous line ended
            // with 'any(' or 'all(', where 'i: i/Price gt 5' is a lambda body.
            if (!startsOption && colon > 0 && IsHeaderName(trimmed.Substring(0, colon).TrimEnd(Array.Empty<char>())) &&
                (last.Kind != ODataTokenKind.Open ||
                 previous.AsSpan().Slice(penultimate.Span.Start, penultimate.Span.End - penultimate.Span.Start)
                         .SequenceEqual("all".AsSpan()) == false &&
                 previous.AsSpan().Slice(penultimate.Span.Start, penultimate.Span.End - penultimate.Span.Start)
                         .SequenceEqual("any".AsSpan()) == false))
            {
                return false;
            }

            // separate is true when neither side joins. The previous line does not end in an
            // opener or separator, the new line does not start with a word, literal or
            // placeholder, and a leading '(' counts only after an operator word such as 'and'.
            var first2 = new ODataUrlLexer(trimmed.AsSpan()).Next();
            separate = !startsOption &&
                       last.Kind is not (ODataTokenKind.Open or ODataTokenKind.Slash or ODataTokenKind.Semicolon or
                           ODataTokenKind.Comma or ODataTokenKind.Equals or ODataTokenKind.Colon) &&
                       first2.Kind is not (ODataTokenKind.Word or ODataTokenKind.Literal or ODataTokenKind.Placeholder) &&
                       (first2.Kind != ODataTokenKind.Open || IsUrlOperator(
                           previous.AsSpan().Slice(last.Span.Start, last.Span.End - last.Span.Start)));
            return true;
        }

        /// <summary>
        /// Looks for a '?' outside quotes and references and before any '#'. 'a?x' is true;
        /// 'a{{q?}}', 'a#?x' and an unclosed '{{?' are all false.
        /// </summary>
        public static bool HasTargetQuery(string target)
        {
            if (target.IndexOf('?') < 0)
                return false;

            var quote = '\0';
            for (var index = 0; index < target.Length; index++)
            {
                var value = target[index];
                if (value == '{' && index + 1 < target.Length && target[index + 1] == '{')
                {
                    var close = target.IndexOf("}}", index + 2, StringComparison.Ordinal);
                    if (close < 0)
                        return false;
                    // Lands on the second '}'; the loop increment then steps past it.
                    index = close + 1;
                }
                else if (value == quote)
                    quote = '\0';
                else if (quote == '\0')
                {
                    if (value == '"' || value == '\'')
                        quote = value;
                    else if (value == '?')
                        return true;
                    else if (value == '#')
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Spans cover only classified text, and characters left unclassified get no span. With
        /// classifyUrl false, each target gets one RequestTarget span instead of URL tokens. Throws
        /// on null text.
        /// </summary>
        public static IReadOnlyList<ODataSyntaxSpan> Scan(string text, bool classifyUrl = true)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            var spans = new List<ODataSyntaxSpan>();
            // inRequest means a request line has been seen since the last heading. requestLine
            // means the lines so far form a GET target that may continue. query means that target
            // already has a query part.
            var inRequest = false;
            var requestLine = false;
            var query = false;
            var json = false;
            var offset = 0;
            var previousTarget = "";
            var queryIndentation = 0;
            // Despite its name, this is set by the first blank line inside a request; from then
            // until the next heading, every line is body.
            var hasMarkdownHeading = false;
            // Stays true unless a Content-Type header names a non-JSON type; only while it holds
            // are '//' body lines comments.
            var jsonRequest = true;
            // bodyPending lets the first non-blank body line decide whether the body is JSON.
            // jsonDone stops JSON scanning once the top-level value closes, and jsonDepth carries
            // bracket nesting across lines.
            var bodyPending = true;
            var jsonDone = false;
            var jsonDepth = 0;

            while (offset < text.Length)
            {
                var lineStart = offset;
                // A line ends at '\r' or '\n' and excludes the terminator.
                while (offset < text.Length && text[offset] != '\r' && text[offset] != '\n')
                    offset++;
                var line = text.Substring(lineStart, offset - lineStart);
                var first = 0;
                var end = line.Length;
                // first and end are the trimmed bounds within line; Add takes line-relative
                // positions and makes them absolute with lineStart.
                while (first < end && char.IsWhiteSpace(line[first]))
                {
                    first++;
                }
                while (end > first && char.IsWhiteSpace(line[end - 1]))
                {
                    end--;
                }
                var trimmed = line.Substring(first, end - first);
                var tokens = new List<ODataSyntaxSpan>();
                // Zero-length spans are dropped, so callers can pass empty remainders freely.
                void Add(int at, int count, ODataSyntaxKind kind)
                {
                    if (count > 0)
                        tokens.Add(new ODataSyntaxSpan(lineStart + at, count, kind));
                }

                // A heading resets every request and body flag, so each section starts fresh.
                if (IsHeading(trimmed))
                {
                    Add(first, trimmed.Length, ODataSyntaxKind.Heading);
                    inRequest = requestLine = hasMarkdownHeading = false;
                    query = false;
                    jsonRequest = true;
                    bodyPending = true;
                    json = jsonDone = false;
                    jsonDepth = 0;
                }
                else if (hasMarkdownHeading && jsonRequest && IsLineComment(trimmed))
                {
                    Add(first, trimmed.Length, ODataSyntaxKind.Comment);
                }
                else if (hasMarkdownHeading)
                {
                    // The body is JSON if its first non-blank line starts with '[' or with a '{'
                    // that does not begin a '{{' reference, so '{"a":1}' qualifies and '{{body}}'
                    // does not. json may already be true from a JSON Content-Type header.
                    if (trimmed.Length > 0 && bodyPending)
                    {
                        if ((trimmed[0] == '{' && !trimmed.StartsWith("{{", StringComparison.Ordinal)) || trimmed[0] == '[')
                            json = true;
                        bodyPending = false;
                    }
                    // Once ScanJson reports the top-level value closed, later body lines get no
                    // JSON spans.
                    if (json && !jsonDone && trimmed.Length > 0)
                        jsonDone = ScanJson(line, text, lineStart, Add, ref jsonDepth);
                }
                else if (trimmed.Length == 0)
                {
                    // A blank line after a request line starts the body; before any request line
                    // it only stops target continuation.
                    if (inRequest)
                        hasMarkdownHeading = true;
                    requestLine = false;
                }
                else if (IsComment(trimmed))
                {
                    // Skips '#' or '//' and then spaces to reach a possible directive; '# @name x'
                    // gives Comment '# ', NameDirective '@name' and Comment ' x'.
                    var commentStart = trimmed[0] == '#' ? 1 : 2;
                    var directive = first + commentStart;
                    while (directive < end && char.IsWhiteSpace(line[directive]))
                        directive++;
                    var comment = line.Substring(directive, end - directive);
                    var match = Directive.Match(comment);
                    // Directives are recognised only before the request line; once inside a
                    // request, the whole line is a comment.
                    if (!inRequest && IsIfDirective(comment))
                    {
                        Add(first, directive - first, ODataSyntaxKind.Comment);
                        Add(directive, 3, ODataSyntaxKind.IfDirective);
                        Add(directive + 3, end - directive - 3, ODataSyntaxKind.Comment);
                    }
                    else if (!inRequest && IsAssertDirective(comment))
                    {
                        Add(first, directive - first, ODataSyntaxKind.Comment);
                        Add(directive, 7, ODataSyntaxKind.AssertDirective);
                        Add(directive + 7, end - directive - 7, ODataSyntaxKind.Comment);
                    }
                    else if (!inRequest && match.Success)
                    {
                        Add(first, directive - first, ODataSyntaxKind.Comment);
                        Add(directive, match.Length, ODataSyntaxKind.NameDirective);
                        Add(directive + match.Length, end - directive - match.Length, ODataSyntaxKind.Comment);
                    }
                    else
                    {
                        Add(first, trimmed.Length, ODataSyntaxKind.Comment);
                    }
                }
                else if (!inRequest && trimmed[0] == '@')
                {
                    var match = Declaration.Match(trimmed);
                    Add(first, match.Success ? match.Length : 1, ODataSyntaxKind.VariableDeclaration);
                }
                else if (!inRequest)
                {
                    // Any other first line starts the request, even if it does not match
                    // RequestLine.
                    inRequest = true;
                    var method = first;
                    while (method < end && !char.IsWhiteSpace(line[method]))
                    {
                        method++;
                    }
                    var methodText = line.Substring(first, method - first);
                    var match = MatchRequestLine(trimmed);
                    // Only a GET that matches RequestLine can continue onto later lines. 'GET
                    // /Products?$top=5 HTTP/1.1' gives the target '/Products?$top=5' with query
                    // true.
                    requestLine = match.Success && methodText == "GET";
                    previousTarget = requestLine ? match.Groups[2].Value : "";
                    query = requestLine && HasTargetQuery(previousTarget);
                    // Continuation lines must be indented deeper than this, or be a ')' at the
                    // same depth; option lines later move it.
                    queryIndentation = first;

                    // Coloring needs only a method prefix, so the target is still classified when
                    // the full line does not match RequestLine.
                    if (Array.Exists(Methods, supported => supported.StartsWith(methodText, StringComparison.Ordinal)))
                    {
                        Add(first, methodText.Length, ODataSyntaxKind.HttpMethod);
                        var targetStart = method;
                        while (targetStart < end && char.IsWhiteSpace(line[targetStart]))
                        {
                            targetStart++;
                        }
                        var targetEnd = end;
                        // The version is matched on the text after the method, so its index is
                        // shifted by method. For 'GET HTTP/1.1', targetStart 4 exceeds 3 + 0, so
                        // the clamp gives an empty target.
                        var version = Version.Match(line.Substring(method, end - method));
                        if (version.Success)
                        {
                            targetEnd = Math.Max(targetStart, method + version.Index);
                            Add(method + version.Groups[1].Index, version.Groups[1].Length, ODataSyntaxKind.HttpVersion);
                        }
                        while (targetEnd > targetStart && char.IsWhiteSpace(line[targetEnd - 1]))
                        {
                            targetEnd--;
                        }
                        if (classifyUrl)
                            ScanUrl(line.AsSpan(targetStart, targetEnd - targetStart), targetStart, false, Add);
                        else
                            Add(targetStart, targetEnd - targetStart, ODataSyntaxKind.RequestTarget);
                    }
                }
                else if (requestLine &&
                         TryContinueTarget(
                             previousTarget,
                             trimmed,
                             first,
                             queryIndentation,
                             query,
                             out var startsOption,
                             out var separate))
                {
                    // Continuation lines are scanned as query text from the start, since they are
                    // passed with query already true.
                    if (classifyUrl)
                        ScanUrl(trimmed.AsSpan(), first, true, Add);
                    else
                        Add(first, trimmed.Length, ODataSyntaxKind.RequestTarget);
                    // After any continuation the target counts as having a query, and this line
                    // becomes the one TryContinueTarget lexes next.
                    query = true;
                    if (startsOption)
                        queryIndentation = first;
                    previousTarget = trimmed;
                }
                else
                {
                    // Any other request line ends target continuation and is read as a header,
                    // with the name trimmed before ':' and the value after the following spaces.
                    requestLine = false;
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        var nameEnd = colon;
                        while (nameEnd > first && char.IsWhiteSpace(line[nameEnd - 1]))
                        {
                            nameEnd--;
                        }
                        Add(first, nameEnd - first, ODataSyntaxKind.HeaderName);
                        var valueStart = colon + 1;
                        while (valueStart < end && char.IsWhiteSpace(line[valueStart]))
                        {
                            valueStart++;
                        }
                        Add(valueStart, end - valueStart, ODataSyntaxKind.HeaderValue);
                        // A JSON type turns body scanning on even when the body does not start
                        // with '{' or '['. A non-JSON type turns off '//' body comments, though a
                        // body starting with '{' or '[' is still scanned.
                        if (nameEnd > first && line.Substring(first, nameEnd - first)
                                .Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            jsonRequest = json = IsJsonMediaType(line.Substring(valueStart, end - valueStart));
                        }
                    }
                    else if (colon < 0 && IsHeaderName(trimmed))
                    {
                        Add(first, trimmed.Length, ODataSyntaxKind.HeaderName);
                    }
                }

                // References are matched on the raw line and then carved out of each token, so a
                // HeaderValue 'Bearer {{t}}' yields 'Bearer ' plus a separate reference span.
                var references = Reference.Matches(line);
                foreach (var token in tokens)
                {
                    var cursor = token.Start;
                    foreach (Match reference in references)
                    {
                        var start = lineStart + reference.Index;
                        var finish = start + reference.Length;
                        // Matches come in ascending order, so earlier ones are skipped and the
                        // loop stops at the first match past the token.
                        if (finish <= cursor)
                            continue;
                        if (start >= token.End)
                            break;
                        if (start > cursor)
                            spans.Add(new ODataSyntaxSpan(cursor, start - cursor, token.Kind));
                        cursor = Math.Min(token.End, finish);
                    }
                    if (cursor < token.End)
                        spans.Add(new ODataSyntaxSpan(cursor, token.End - cursor, token.Kind));
                }
                // References get spans even on lines with no tokens, such as plain body lines.
                foreach (Match reference in references)
                {
                    spans.Add(new ODataSyntaxSpan(lineStart + reference.Index, reference.Length, ODataSyntaxKind.VariableReference));
                }

                // Steps over one break: '\r\n', a lone '\r' or a lone '\n' each count once.
                offset = lineStart + line.Length;
                if (offset < text.Length && text[offset] == '\r')
                    offset++;
                if (offset < text.Length && text[offset] == '\n')
                    offset++;
            }

            // Reference spans are appended after the token pieces, so sorting restores start
            // order.
            spans.Sort((left, right) => left.Start.CompareTo(right.Start));
            return spans.AsReadOnly();
        }

        /// <summary>
        /// query turns true at the first '?' or '&amp;' and stays true, so words before it are path
        /// segments and words after it are query text. The lookahead token lets WordKind see
        /// whether a word is followed by '('. offset maps token positions back to line positions.
        /// </summary>
        private static void ScanUrl(ReadOnlySpan<char> source, int offset, bool query, Action<int, int, ODataSyntaxKind> add)
        {
            var lexer = new ODataUrlLexer(source);
            var token = lexer.Next();
            while (token.Kind != ODataTokenKind.End)
            {
                var next = lexer.Next();
                var text = source.Slice(token.Span.Start, token.Span.End - token.Span.Start);
                if (token.Kind is ODataTokenKind.Question or ODataTokenKind.Ampersand)
                    query = true;

                var kind = token.Kind switch
                {
                    ODataTokenKind.Word => WordKind(text, next.Kind, query),
                    ODataTokenKind.Literal => ODataSyntaxKind.UrlString,
                    ODataTokenKind.Placeholder => ODataSyntaxKind.RequestTarget,
                    ODataTokenKind.Fragment => ODataSyntaxKind.Comment,
                    _ => ODataSyntaxKind.UrlPunctuation
                };
                add(offset + token.Span.Start, text.Length, kind);
                token = next;
            }
        }

        /// <summary>
        /// Order matters: '$' or '@' names and fixed literals win first, then operators inside a
        /// query, then calls, then numbers by first character. 'contains(' in a query is
        /// UrlFunction, 'NS.Func(' in a path is UrlFunction, 'eq' is UrlOperator, and 'Products'
        /// before '?' is UrlPath.
        /// </summary>
        private static ODataSyntaxKind WordKind(ReadOnlySpan<char> word, ODataTokenKind next, bool query)
        {
            var first = ODataUrlLexer.ReadCharacter(word, 0, out _);
            if (first == '$' || first == '@')
                return ODataSyntaxKind.UrlKeyword;
            if (word.SequenceEqual("asc".AsSpan()) || word.SequenceEqual("desc".AsSpan()) ||
                word.SequenceEqual("false".AsSpan()) || word.SequenceEqual("null".AsSpan()) ||
                word.SequenceEqual("true".AsSpan()))
            {
                return ODataSyntaxKind.UrlKeyword;
            }
            if (query && IsUrlOperator(word))
                return ODataSyntaxKind.UrlOperator;
            if (next == ODataTokenKind.Open &&
                (query || word.IndexOf('.') >= 0))
            {
                return ODataSyntaxKind.UrlFunction;
            }
            // A leading digit or sign makes a number, so '10' and '-1' both qualify.
            if (first >= '0' && first <= '9' || first == '+' || first == '-')
                return ODataSyntaxKind.UrlNumber;
            return query ? ODataSyntaxKind.RequestTarget : ODataSyntaxKind.UrlPath;
        }

        /// <summary>
        /// Checks a fixed set of operator words, switching on length first so most words need no
        /// comparison.
        /// </summary>
        private static bool IsUrlOperator(ReadOnlySpan<char> word)
        {
            switch (word.Length)
            {
                case 2:
                    return word.SequenceEqual("as".AsSpan()) || word.SequenceEqual("eq".AsSpan()) ||
                           word.SequenceEqual("ge".AsSpan()) || word.SequenceEqual("gt".AsSpan()) ||
                           word.SequenceEqual("in".AsSpan()) || word.SequenceEqual("le".AsSpan()) ||
                           word.SequenceEqual("lt".AsSpan()) || word.SequenceEqual("ne".AsSpan()) ||
                           word.SequenceEqual("or".AsSpan());
                case 3:
                    return word.SequenceEqual("add".AsSpan()) || word.SequenceEqual("and".AsSpan()) ||
                           word.SequenceEqual("div".AsSpan()) || word.SequenceEqual("has".AsSpan()) ||
                           word.SequenceEqual("mod".AsSpan()) || word.SequenceEqual("mul".AsSpan()) ||
                           word.SequenceEqual("not".AsSpan()) || word.SequenceEqual("sub".AsSpan());
                case 5:
                    return word.SequenceEqual("divby".AsSpan());
                default:
                    return false;
            }
        }

        /// <summary>
        /// Scans one body line and carries bracket nesting across lines in depth; returns true once
        /// the top-level value has closed. add takes line-relative positions. text and offset are
        /// used only to look past the line for a ':' after a string. '{{...}}' references are
        /// skipped here, because Scan gives them their own spans.
        /// </summary>
        private static bool ScanJson(
            string line,
            string text,
            int offset,
            Action<int, int, ODataSyntaxKind> add,
            ref int depth)
        {
            var local = 0;
            while (local < line.Length)
            {
                var start = local++;
                var value = line[start];
                if (value == '{' && local < line.Length && line[local] == '{')
                {
                    var close = line.IndexOf("}}", local + 1, StringComparison.Ordinal);
                    // An unclosed '{{' skips the rest of the line.
                    local = close < 0 ? line.Length : close + 2;
                }
                else if (value == '"')
                {
                    var closed = false;
                    while (local < line.Length)
                    {
                        var next = line[local++];
                        // A backslash skips the next character, so the string "a\"b" is read as
                        // one string.
                        if (next == '\\' && local < line.Length)
                            local++;
                        else if (next == '"')
                        {
                            closed = true;
                            break;
                        }
                    }
                    // Whitespace is skipped across following lines too, so a closed string whose
                    // ':' sits on the next line still counts as a property.
                    var property = offset + local;
                    while (property < text.Length && char.IsWhiteSpace(text[property]))
                    {
                        property++;
                    }
                    if (closed && property < text.Length && text[property] == ':')
                    {
                        add(start, local - start, ODataSyntaxKind.JsonProperty);
                    }
                    else
                    {
                        AddJsonStringSpans(line, start, local, add);
                    }
                }
                else if (value == '-' || value >= '0' && value <= '9')
                {
                    // Digits, signs, '.', 'e' and 'E' are all taken, so '-1.5e+3' is one span.
                    while (local < line.Length &&
                           (line[local] >= '0' && line[local] <= '9' ||
                            line[local] == '+' || line[local] == '-' ||
                            line[local] == '.' || line[local] == 'E' || line[local] == 'e'))
                    {
                        local++;
                    }
                    add(start, local - start, ODataSyntaxKind.JsonNumber);
                }
                else if (char.IsLetter(value))
                {
                    // Letter runs are consumed whole, but only true, false and null are colored.
                    while (local < line.Length && char.IsLetterOrDigit(line[local]))
                    {
                        local++;
                    }
                    var word = line.Substring(start, local - start);
                    if (word is "true" or "false" or "null")
                        add(start, local - start, ODataSyntaxKind.JsonKeyword);
                }
                else if (value is '{' or '}' or '[' or ']' or ':' or ',')
                {
                    add(start, 1, ODataSyntaxKind.JsonPunctuation);
                    if (value is '{' or '[')
                        depth++;
                    if (value is '}' or ']')
                    {
                        depth--;
                        // Returning at depth zero or below stops at the top-level close, leaving
                        // any text after it on the line unclassified.
                        if (depth <= 0)
                            return true;
                    }
                }
            }
            // A line holding just '{' leaves depth 1 and returns false; a line of scalars at depth
            // 0 returns true.
            return depth == 0;
        }

        /// <summary>
        /// Splits the string [start, end) into JsonString and JsonEscape parts. The loop starts
        /// after the opening quote and stops before the last character, so the closing quote is
        /// never read as an escaped character.
        /// </summary>
        private static void AddJsonStringSpans(string line, int start, int end, Action<int, int, ODataSyntaxKind> add)
        {
            var plain = start;
            for (var local = start + 1; local + 1 < end; local++)
            {
                if (line[local] != '\\')
                    continue;
                add(plain, local - plain, ODataSyntaxKind.JsonString);
                var length = line[local + 1] == 'u' && local + 6 <= end &&
                             Uri.IsHexDigit(line[local + 2]) && Uri.IsHexDigit(line[local + 3]) &&
                             Uri.IsHexDigit(line[local + 4]) && Uri.IsHexDigit(line[local + 5])
                    ? 6
                    : 2;
                add(local, length, ODataSyntaxKind.JsonEscape);
                local += length - 1;
                plain = local + 1;
            }

            add(plain, end - plain, ODataSyntaxKind.JsonString);
        }

        /// <summary>
        /// Accepts only a non-empty run of HTTP token characters, so 'Content-Type' passes while
        /// 'Content Type' and the empty string fail.
        /// </summary>
        private static bool IsHeaderName(string value)
        {
            foreach (var character in value)
            {
                if (!(character >= 'A' && character <= 'Z' ||
                      character >= 'a' && character <= 'z' ||
                      character >= '0' && character <= '9' ||
                      "!#$%&'*+-.^_`|~".IndexOf(character) >= 0))
                {
                    return false;
                }
            }
            return value.Length > 0;
        }
    }
}
