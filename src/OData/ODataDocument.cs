/*
 * Parses an .odata document into its requests and variables. A `###` line starts a section; before
 * its request line a section may hold blank lines, comments, the directives `# @name`, `# @if` and
 * `# @assert`, and variable declarations `@name = value`. The request line is followed by GET
 * target continuations (the rules of ODataSyntax.TryContinueTarget), headers, and after a blank
 * line the body. Positions are zero-based lines and UTF-16 columns; callbacks report what callers
 * need while the text is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BraneNia.OData
{
    /// <summary>One request of a document.</summary>
    internal sealed class ODataRequest
    {
        /// <summary>The first line of its section (the `###` line, or 0).</summary>
        public int StartLine { get; internal set; }
        /// <summary>The request line.</summary>
        public int Line { get; internal set; }
        /// <summary>The line after its section.</summary>
        public int EndLine { get; internal set; }
        /// <summary>The section heading after `###`.</summary>
        public string Name { get; internal set; } = "";
        /// <summary>The `# @name` value, or "".</summary>
        public string RequestName { get; internal set; } = "";
        /// <summary>
        /// The first capture of the request line; when the line does not match, its first space- or
        /// tab-separated word, so the error can still name it.
        /// </summary>
        public string Method { get; internal set; } = "";
        /// <summary>The target, with its continuation lines joined.</summary>
        public string Target { get; internal set; } = "";
        /// <summary>
        /// Headers in document order; repeated names are kept as separate entries.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> Headers { get; internal set; } = Array.Empty<KeyValuePair<string, string>>();
        /// <summary>The body lines joined with \n; `//` comment lines of a JSON body are left empty.</summary>
        public string Body { get; internal set; } = "";
        /// <summary>
        /// The line after the blank line that ends the headers, or null when the body is empty once
        /// trailing blank lines are dropped.
        /// </summary>
        public int? BodyStartLine { get; internal set; }
        /// <summary>The `# @if` comparison, if any.</summary>
        public string? Guard { get; internal set; }
        public IReadOnlyList<ODataAssertion> Assertions { get; internal set; } = Array.Empty<ODataAssertion>();
        /// <summary>Why the request cannot be sent as written, or null.</summary>
        public string? Error { get; internal set; }
    }

    /// <summary>A parsed document with its variables.</summary>
    internal sealed class ODataDocument
    {
        /// <summary>A `{{…}}` reference; group 1 is the text inside the braces.</summary>
        public static readonly Regex Variable = new Regex(@"\{\{([^{}]*)\}\}", RegexOptions.Compiled);
        /// <summary>
        /// Matches a `{{` that has no `}}` after a run of brace-free text. In "{{a{{b}}" the first
        /// `{{` matches, because the lookahead stops at the second `{`.
        /// </summary>
        private static readonly Regex Unclosed = new Regex(@"\{\{(?![^{}]*\}\})", RegexOptions.Compiled);
        /// <summary>
        /// Group 2 is the rest of the trimmed line after `=` and may be empty; its Index counts
        /// from the trimmed start, so callers add the leading indentation.
        /// </summary>
        private static readonly Regex Declaration = new Regex(@"^@([A-Za-z_][A-Za-z0-9_]*)[ \t]*=[ \t]*(.*)$", RegexOptions.Compiled);
        private static readonly Regex Identifier = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        private readonly List<ODataRequest> requests = new List<ODataRequest>();
        /// <summary>
        /// Filled only by Parse; a later declaration of the same name overwrites an earlier one,
        /// whatever section it is in.
        /// </summary>
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced by SetEnvironmentVariables; empty until that is called.
        /// </summary>
        private IReadOnlyDictionary<string, string> environmentVariables = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts empty and is filled only by SetEnvironmentVariables, so until that runs,
        /// expansion and GetDynamicDependencies find no variables at all, not even the document's
        /// own.
        /// </summary>
        private Dictionary<string, string> effectiveVariables = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Instances come only from Parse.
        /// </summary>
        private ODataDocument() { }

        /// <summary>
        /// One entry per section that reaches a request line, in document order.
        /// </summary>
        public IReadOnlyList<ODataRequest> Requests => requests;

        /// <summary>The document's `@name = value` declarations; a later one wins.</summary>
        public IReadOnlyDictionary<string, string> Variables => variables;

        public IReadOnlyDictionary<string, string> EnvironmentVariables => environmentVariables;

        /// <summary>Environment variables, overridden by document variables of the same name.</summary>
        public IReadOnlyDictionary<string, string> EffectiveVariables => effectiveVariables;

        /// <summary>
        /// Builds new dictionaries from the values, so later changes to the caller's dictionary are
        /// not seen. Document variables are then written over them: environment {a:1, b:2} with
        /// document {b:3} gives effective {a:1, b:3}. Call it again to replace the environment.
        /// </summary>
        public void SetEnvironmentVariables(IReadOnlyDictionary<string, string> values)
        {
            environmentVariables = values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            effectiveVariables = values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            foreach (var pair in variables) effectiveVariables[pair.Key] = pair.Value;
        }

        public ODataRequest? FindRequestAtLine(int line) => requests.FirstOrDefault(request => request.StartLine <= line && line < request.EndLine);

        /// <summary>
        /// Expands document and environment variables in the text; built-in variables and response
        /// references stay as written. Throws a FormatException for an unknown or self-referring variable.
        /// </summary>
        public string ExpandForInspection(string text) => Expand(text, new Stack<string>());

        /// <summary>
        /// Replaces each `{{…}}` recursively. `active` holds the chain of names being expanded, so
        /// an indirect cycle is caught as well as a direct one. The name is trimmed, so `{{ host
        /// }}` works. With a = "{{b}}/x" and b = "h", expanding "{{a}}" gives "h/x".
        /// </summary>
        private string Expand(string text, Stack<string> active) => Variable.Replace(text, match =>
        {
            var name = match.Groups[1].Value.Trim();
            // Any name containing ".response" counts as a response reference and is kept whole for
            // later substitution.
            if (name.Contains(".response") || ODataBuiltInVariables.All.ContainsKey(name)) return match.Value;
            // The unknown check runs before the cycle check, and the exception thrown here is
            // itself a FormatException.
            if (!effectiveVariables.TryGetValue(name, out var value)) throw new ODataUndefinedVariableException($"Unknown variable '{name}'.");
            // With a = "{{b}}" and b = "{{a}}", expanding a pushes a, then b, then finds a on the
            // stack and throws.
            if (active.Contains(name)) throw new FormatException($"Variable '{name}' refers to itself.");
            active.Push(name);
            var expanded = Expand(value, active);
            // Popping after each reference lets siblings repeat a name: "{{b}}{{b}}" is not a
            // cycle.
            active.Pop();
            return expanded;
        });

        /// <summary>
        /// Lists the built-in variables and response references that the variable's value reaches,
        /// directly or through other variables, so that it changes from one send to the next.
        /// </summary>
        public IReadOnlyCollection<string> GetDynamicDependencies(string name, CancellationToken token)
        {
            // A depth-first walk with an explicit stack. `seen` starts with the name itself, so
            // cycles end the walk instead of throwing. `found` keeps first-seen order without
            // duplicates.
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal) { name };
            var pending = new Stack<string>();
            pending.Push(name);
            while (pending.Count != 0)
            {
                token.ThrowIfCancellationRequested();
                // Names that are not defined are skipped silently, unlike in Expand.
                if (!effectiveVariables.TryGetValue(pending.Pop(), out var value)) continue;
                foreach (Match match in Variable.Matches(value))
                {
                    var reference = match.Groups[1].Value.Trim();
                    if (reference.Contains(".response") || ODataBuiltInVariables.All.ContainsKey(reference))
                    {
                        if (!found.Contains(reference)) found.Add(reference);
                    }
                    else if (seen.Add(reference)) pending.Push(reference);
                }
            }
            // Empty when the value is the same on every send, or when the name is not defined.
            return found;
        }

        /// <summary>Parses a document.</summary>
        /// <param name="text">The document text.</param>
        /// <param name="onPlaceholder">(line, column, text) for each piece of text that holds `{{`.</param>
        /// <param name="onDuplicateRequestName">(line, column, name) for a `# @name` already used above.</param>
        /// <param name="onDeclaration">(line, column, name, isRequest) for each variable and request name declared.</param>
        /// <param name="onSyntaxError">(line, column, length, message) for a malformed declaration, name or reference.</param>
        /// <param name="onIgnoredMetadataItem">(line, column, length, message) for a directive that takes no effect.</param>
        /// <param name="onParseError">(line, column, length, message) for a request that cannot be read: its <see cref="ODataRequest.Error"/>.</param>
        /// <param name="targetApi">(line, method, target, parts) for each request whose request line is read; parts place each line of the target.</param>
        public static ODataDocument Parse(string text,
            Action<int, int, string>? onPlaceholder = null,
            Action<int, int, string>? onDuplicateRequestName = null,
            Action<int, int, string, bool>? onDeclaration = null,
            Action<int, int, int, string>? onSyntaxError = null,
            Action<int, int, int, string>? onIgnoredMetadataItem = null,
            Action<int, int, int, string>? onParseError = null,
            Action<int, string, string, ODataTargetPart[]>? targetApi = null)
        {
            var document = new ODataDocument();
            // Splits on CRLF, CR and LF, so indexes match editor lines; text ending in a newline
            // yields a final empty line.
            var lines = Regex.Split(text, "\r\n|\r|\n");
            var requestNames = new HashSet<string>(StringComparer.Ordinal);
            var heading = "";
            // phase 0 reads metadata and declarations before the request line, 1 reads target
            // continuations and headers, and 2 reads the body. sectionStart stays 0 for lines
            // before the first heading. queryIndentation is the indentation of the request line or
            // of the last continuation that starts an option.
            int sectionStart = 0, phase = 0, queryIndentation = 0, nameLine = 0, nameColumn = 0, bodyStart = 0;
            // previousPiece is the last target text appended; TryContinueTarget judges the next
            // line against it.
            string requestName = "", previousPiece = "";
            string? guard = null;
            var assertions = new List<ODataAssertion>();
            // Kept so that Finish can report them as ignored when the section ends without a
            // request.
            var directives = new List<(int Line, int Column, int Length)>();
            ODataRequest? request = null;
            var parts = new List<ODataTargetPart>();
            var target = new StringBuilder();
            var headers = new List<KeyValuePair<string, string>>();
            var body = new List<string>();
            // multiLine stays true only while a GET target may still continue. jsonComments
            // decides whether `//` body lines are blanked; it is true until a Content-Type header
            // says otherwise.
            bool multiLine = false, hasQuery = false, jsonComments = true;

            for (var index = 0; index < lines.Length; index++)
            {
                var raw = lines[index];
                var trimmed = raw.Trim();
                var leading = raw.Length - raw.TrimStart().Length;
                // The heading check comes before the phase checks, so a `###` line ends a section
                // even in the middle of a body.
                if (ODataSyntax.IsHeading(trimmed))
                {
                    // The previous section must be closed first, because Finish clears `heading`.
                    Finish(index);
                    // Leading `#` marks and spaces are stripped: "### Get accounts" gives "Get
                    // accounts".
                    heading = trimmed.TrimStart('#').Trim();
                    sectionStart = index;
                }
                else if (phase == 2)
                {
                    // Comment lines become empty strings rather than being dropped, so each body
                    // line stays at its offset from BodyStartLine.
                    var comment = jsonComments && ODataSyntax.IsLineComment(trimmed);
                    body.Add(comment ? "" : raw);
                    // Column 0, because the whole untrimmed line is passed.
                    if (!comment) Placeholders(index, 0, raw);
                }
                else if (phase == 1)
                {
                    // Only the first blank line after the request line opens the body; `continue`
                    // skips header parsing for it.
                    if (trimmed.Length == 0)
                    {
                        phase = 2;
                        bodyStart = index + 1;
                        continue;
                    }
                    // Once any other line has been read, multiLine is false, so no later line can
                    // extend the target.
                    if (multiLine && ODataSyntax.TryContinueTarget(previousPiece, trimmed, leading, queryIndentation, hasQuery,
                        out var startsOption, out var separate))
                    {
                        if (separate) target.Append(' ');
                        // The offset passed is target.Length after any separating space, which is
                        // where this piece begins in Target; the last argument is the trailing
                        // whitespace after the trimmed text.
                        parts.Add(new ODataTargetPart(index, leading, target.Length, trimmed.Length, raw.Length - leading - trimmed.Length));
                        target.Append(trimmed);
                        Placeholders(index, leading, trimmed);
                        hasQuery = true;
                        if (startsOption) queryIndentation = leading;
                        previousPiece = trimmed;
                        continue;
                    }
                    // Comment lines are skipped before multiLine is cleared, so a comment between
                    // continuation lines does not end the target.
                    if (ODataSyntax.IsComment(trimmed)) continue;
                    multiLine = false;
                    // The header name is the text before the first colon; a colon in column 0
                    // gives an empty name, which fails the check below.
                    var colon = trimmed.IndexOf(':');
                    var headerName = colon > 0 ? trimmed.Substring(0, colon).TrimEnd() : "";
                    if (!ODataSyntax.IsHeaderName(headerName))
                    {
                        const string message = "Expected a header 'Name: value' or a blank line before the body.";
                        // Only the first such message becomes the request's Error, but every bad
                        // line is reported.
                        if (request!.Error == null) request.Error = message;
                        onParseError?.Invoke(index, leading, trimmed.Length, message);
                        continue;
                    }
                    // Everything after the first colon is the value, so "Host: a:443" keeps
                    // "a:443".
                    var value = trimmed.Substring(colon + 1).Trim();
                    headers.Add(new KeyValuePair<string, string>(headerName, value));
                    // A later Content-Type header overrides an earlier one; this only affects the
                    // body lines that follow.
                    if (headerName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) jsonComments = ODataSyntax.IsJsonMediaType(value);
                    // The value is the trimmed tail of `trimmed`, so its column is leading +
                    // trimmed.Length - value.Length. For "  Accept: {{x}}", that is 2 + 13 - 5 =
                    // 10.
                    Placeholders(index, leading + trimmed.Length - value.Length, value);
                }
                else if (trimmed.Length == 0)
                {
                }
                else if (ODataSyntax.IsComment(trimmed))
                {
                    // Skips one `#`, or two characters for any other comment marker, and then
                    // whitespace, so `value` starts at the directive word.
                    var start = leading + (trimmed[0] == '#' ? 1 : 2);
                    while (start < raw.Length && char.IsWhiteSpace(raw[start])) start++;
                    var value = raw.Substring(start).TrimEnd();
                    if (ODataSyntax.IsNameDirective(value))
                    {
                        // Drops the five-character directive word. The column is where the name
                        // appears after it, or the directive's start when the name is empty.
                        var name = value.Substring(5).Trim();
                        var column = name.Length == 0 ? start : raw.IndexOf(name, start + 5, StringComparison.Ordinal);
                        if (!Identifier.IsMatch(name))
                            onSyntaxError?.Invoke(index, start, value.Length, "Write the request name after @name: letters, digits, or underscores, starting with a letter or underscore.");
                        else if (requestName.Length != 0)
                            onIgnoredMetadataItem?.Invoke(index, start, value.Length, "Only the first @name of a request applies.");
                        else
                        {
                            requestName = name;
                            nameLine = index;
                            nameColumn = column;
                            // The name's line and column are kept, because the duplicate and
                            // declaration callbacks run only in Finish.
                            directives.Add((index, start, value.Length));
                        }
                    }
                    else if (ODataSyntax.IsIfDirective(value))
                    {
                        // Only the first @if of a section is kept; later ones are reported and
                        // dropped.
                        if (guard != null) onIgnoredMetadataItem?.Invoke(index, start, value.Length, "Only the first @if of a request applies.");
                        else
                        {
                            guard = value.Substring(3).Trim();
                            directives.Add((index, start, value.Length));
                            // The untrimmed remainder is passed with column start + 3, so
                            // placeholder columns line up with the raw line.
                            Placeholders(index, start + 3, value.Substring(3));
                        }
                    }
                    else if (ODataSyntax.IsAssertDirective(value))
                    {
                        // A section may have any number of assertions; all are kept.
                        assertions.Add(new ODataAssertion(value.Substring(7).Trim(), index));
                        directives.Add((index, start, value.Length));
                        Placeholders(index, start + 7, value.Substring(7));
                    }
                }
                else if (trimmed[0] == '@')
                {
                    // Matched against the trimmed line; leading is added back to get raw columns,
                    // and leading + 1 points at the name just after `@`.
                    var declaration = Declaration.Match(trimmed);
                    if (!declaration.Success)
                    {
                        onSyntaxError?.Invoke(index, leading, trimmed.Length, "Expected a variable declaration '@name = value'.");
                        continue;
                    }
                    var name = declaration.Groups[1].Value;
                    // Document-wide: sections do not scope declarations.
                    document.variables[name] = declaration.Groups[2].Value;
                    onDeclaration?.Invoke(index, leading + 1, name, false);
                    Placeholders(index, leading + declaration.Groups[2].Index, declaration.Groups[2].Value);
                }
                else
                {
                    // Any other non-blank line in phase 0 is taken as the request line. The phase
                    // becomes 1 even when it fails to match, so the lines after it are read as
                    // headers.
                    phase = 1;
                    request = new ODataRequest { StartLine = sectionStart, Line = index, Name = heading };
                    var match = ODataSyntax.MatchRequestLine(trimmed);
                    if (!match.Success)
                    {
                        // No target parts are added, so Finish does not invoke targetApi for this
                        // request.
                        request.Method = trimmed.Split(' ', '\t')[0];
                        request.Error = "Expected a request line 'METHOD target [HTTP/version]' with GET, POST, PUT, PATCH, DELETE, HEAD or OPTIONS.";
                        onParseError?.Invoke(index, leading, trimmed.Length, request.Error);
                        continue;
                    }
                    request.Method = match.Groups[1].Value;
                    var piece = match.Groups[2];
                    // The last argument is the whitespace between the target and the text after
                    // it. In "GET /accounts  HTTP/1.1" there are 10 characters after "/accounts",
                    // and 8 remain after TrimStart, giving 2.
                    parts.Add(new ODataTargetPart(index, leading + piece.Index, 0, piece.Length,
                        raw.Length - leading - piece.Index - piece.Length - raw.Substring(leading + piece.Index + piece.Length).TrimStart().Length));
                    target.Append(piece.Value);
                    Placeholders(index, leading + piece.Index, piece.Value);
                    // Ordinal comparison, so only the exact upper-case "GET" allows continuation
                    // lines.
                    multiLine = request.Method == "GET";
                    hasQuery = ODataSyntax.HasTargetQuery(piece.Value);
                    queryIndentation = leading;
                    previousPiece = piece.Value;
                }
            }
            // Closes the last section with EndLine equal to the line count.
            Finish(lines.Length);
            return document;

            // Each piece is reported once if it contains `{{`, then each unclosed `{{` is reported
            // as a 2-character error.
            void Placeholders(int line, int column, string piece)
            {
                if (piece.IndexOf("{{", StringComparison.Ordinal) < 0) return;
                onPlaceholder?.Invoke(line, column, piece);
                foreach (Match open in Unclosed.Matches(piece))
                    onSyntaxError?.Invoke(line, column + open.Index, 2, "Add '}}' to close this reference.");
            }

            // Closes the current section. Without a request, only its collected directives are
            // reported; declarations have already taken effect. With one, the request is
            // completed, added, and its name and target callbacks are raised. All per-section
            // state is then reset.
            void Finish(int endLine)
            {
                if (request == null)
                {
                    foreach (var (line, column, length) in directives)
                        onIgnoredMetadataItem?.Invoke(line, column, length, "This directive has no request to apply to.");
                }
                else
                {
                    while (body.Count != 0 && body[body.Count - 1].Trim().Length == 0) body.RemoveAt(body.Count - 1);
                    request.EndLine = endLine;
                    request.Target = target.ToString();
                    request.Headers = headers.ToArray();
                    // Trailing blank lines have already been removed, so a body of only blank
                    // lines gives null.
                    request.BodyStartLine = body.Count == 0 ? null : (int?)bodyStart;
                    request.Body = string.Join("\n", body);
                    request.RequestName = requestName;
                    request.Guard = guard;
                    request.Assertions = assertions.ToArray();
                    document.requests.Add(request);
                    if (requestName.Length != 0)
                    {
                        // requestNames spans the whole document, so the first use of a name is
                        // never flagged; a duplicate is still reported as a declaration.
                        if (!requestNames.Add(requestName)) onDuplicateRequestName?.Invoke(nameLine, nameColumn, requestName);
                        onDeclaration?.Invoke(nameLine, nameColumn, requestName, true);
                    }
                    // parts is empty when the request line failed to match.
                    if (parts.Count != 0) targetApi?.Invoke(request.Line, request.Method, request.Target, parts.ToArray());
                }
                request = null;
                phase = 0;
                heading = requestName = "";
                guard = null;
                assertions = new List<ODataAssertion>();
                directives.Clear();
                parts.Clear();
                target.Clear();
                headers = new List<KeyValuePair<string, string>>();
                body.Clear();
                multiLine = hasQuery = false;
                jsonComments = true;
            }
        }
    }
}
