/*
 * Works out, from one line of text up to the cursor, whether the cursor sits in a `{{ }}`
 * reference, which span a chosen item should replace, and which items fit there. TryGetSpan finds
 * a plain or dotted reference, and GetItems turns its qualifier into items. TryGetCapturedSpan
 * finds a path into a captured response's body or headers. StartsResponseSegment uses both to
 * decide whether a typed dot or bracket should reopen completion. The only shared state is the two
 * compiled patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraneNia.OData
{
    /// <summary>One entry offered by <c>.http</c> completion.</summary>
    internal readonly record struct ODataCompletionItem(string Text, string Description, ODataCompletionKind Kind);

    /// <summary>
    /// Builds <c>.http</c> completion lists and guards its triggers. It offers, in
    /// order: document variables, selected environment profile variables, built-in
    /// provider variables and request names. After a dot behind a request name it
    /// offers <c>response</c>; after <c>.response.</c> it offers <c>body</c> and
    /// <c>headers</c>; after <c>.response.body.</c> it offers the root <c>$</c> path.
    /// </summary>
    internal static class ODataCompletion
    {
        /// <summary>
        /// Text immediately before the cursor inside <c>{{</c> and <c>}}</c> - a
        /// dot-separated qualifier and the still-unfinished segment.
        /// </summary>
        private static readonly Regex Prefix = new(
            @"\{\{[ \t]*((?:[A-Za-z_][A-Za-z0-9_]*\.){0,3})(\$?[A-Za-z0-9_]*)\z",
            RegexOptions.Compiled);
        /// <summary>Captured-value spans: head, optional JSON subpath, headers or JSON leaf.</summary>
        private static readonly Regex CapturedPrefix = new(
            @"\{\{[ \t]*([A-Za-z_][A-Za-z0-9_]*)\.response\.(?:headers(\.[A-Za-z0-9_-]*)|body\.(\$(?:\.[A-Za-z_][A-Za-z0-9_]*|\[(?:[0-9]+|\*|'(?:[^'\\{}]|\\.)*'|""(?:[^""\\{}]|\\.)*"")\])*)(\.[A-Za-z0-9_]*|\[[0-9*]*))\z",
            RegexOptions.Compiled);

        /// <summary>True when typing <paramref name="character"/> continues the offered names.</summary>
        public static bool StartsResponseSegment(string line, int column, char character)
        {
            // Column is the caret just after the typed character, so column - 1 must hold that
            // same character, and only a dot or a bracket qualifies.
            if (column <= 0 || column > line.Length || line[column - 1] != character
                || character is not ('.' or '[')) return false;
            // captured JSON path: a property or index continues the leaf token in {{ }}
            if (TryGetCapturedSpan(line, column, out _, out _, out _, out string path)) return true;
            // Outside a captured path only a dot reopens completion, and only right after a head
            // name or its response or body member. For `{{login.` the qualifier is `login.`, the
            // rest is `.`, and the result is true; `{{login.response.` gives `.response.`.
            if (character != '.' || !TryGetSpan(line, column, out _, out _, out string qualifier)) return false;
            int index = qualifier.IndexOf('.');
            if (index < 0) return false;
            string rest = qualifier[index..];
            return rest is "." or ".response." or ".response.body.";
        }

        /// <summary>Locates a captured qualified value under completion context.</summary>
        public static bool TryGetCapturedSpan(string line, int column, out int start, out int length,
            out string name, out string path)
        {
            // Every output is reset, so a false return always leaves zeros and empty strings.
            start = length = 0;
            name = path = "";
            // Comment lines never complete, and trimming first makes indented comments count too.
            if (ODataSyntax.IsComment(line.TrimStart())) return false;
            // Only the text left of the cursor is matched, and the pattern is anchored at its end,
            // so the reference must run right up to the cursor.
            Match match = CapturedPrefix.Match(line[..column]);
            if (!match.Success) return false;
            name = match.Groups[1].Value;
            // Group 2 is the headers leaf and group 4 the body leaf, and only one of them takes
            // part. For `{{login.response.body.$.value[` the name is `login`, the path is
            // `$.value` and the leaf is `[`.
            Group leaf = match.Groups[2].Success ? match.Groups[2] : match.Groups[4];
            path = match.Groups[3].Value;
            start = leaf.Index;
            int end = column;
            // The span stretches right over the rest of the token already typed, so accepting an
            // item replaces the whole word instead of inserting before it.
            while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '*' ||
                   line[end] is '-' or '_')) end++;
            // the index closer `]` belongs to the span
            if (line[start] == '[' && end < line.Length && line[end] == ']') end++;
            // The length counts from the leaf's leading dot or bracket, so the replacement must
            // supply that character again.
            length = end - start;
            return true;
        }

        /// <summary>Locates the qualifier and segment under the cursor.</summary>
        public static bool TryGetSpan(string line, int column, out int start, out int length, out string qualifier)
        {
            start = 0;
            length = 0;
            qualifier = "";
            if (ODataSyntax.IsComment(line.TrimStart())) return false;
            // Group 1 is the qualifier, made of up to three `name.` segments; group 2 is the
            // unfinished segment, which may start with `$`.
            Match match = Prefix.Match(line[..column]);
            if (!match.Success) return false;
            qualifier = match.Groups[1].Value;
            // three qualifier dots are only valid in `name.response.body.`
            if (qualifier.Count(c => c == '.') == 3
                && !qualifier.EndsWith(".response.body.", StringComparison.Ordinal)) return false;
            // The span starts at the unfinished segment, so accepting an item leaves the qualifier
            // in place.
            start = match.Groups[2].Index;
            int end = column;
            // When nothing is typed yet, a `$` just right of the cursor joins the span, so
            // choosing the `$` item replaces it rather than doubling it.
            if (end == start && end < line.Length && line[end] == '$') end++;
            while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '_')) end++;
            length = end - start;
            return true;
        }

        /// <summary>
        /// Lazily yields items for a qualifier taken from TryGetSpan: an empty qualifier lists
        /// every top-level name, and any other qualifier must start with a request name.
        /// </summary>
        public static IEnumerable<ODataCompletionItem> GetItems(ODataDocument document, string qualifier)
        {
            // Only request names used exactly once are offered or accepted as heads. Two requests
            // named `login` drop `login` entirely, and unnamed requests are skipped.
            List<string> names = document.Requests
                .Where(r => r.RequestName.Length > 0)
                .GroupBy(r => r.RequestName, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .Select(group => group.Key)
                .ToList();
            if (qualifier.Length == 0)
            {
                foreach (string name in document.Variables.Keys)
                    yield return new ODataCompletionItem(name, "Document variable.", ODataCompletionKind.DocumentVariable);
                // Profile variables that share a name with a document variable are left out, so
                // each name appears once.
                foreach (string name in document.EnvironmentVariables.Keys.Where(name => !document.Variables.ContainsKey(name)))
                    yield return new ODataCompletionItem(name, "Variable from the selected environment profile.", ODataCompletionKind.EnvironmentVariable);
                foreach (KeyValuePair<string, (Func<string>, string Description)> builtIn in ODataBuiltInVariables.All)
                    yield return new ODataCompletionItem(builtIn.Key, builtIn.Value.Description, ODataCompletionKind.BuiltInVariable);
                // A request name that is also an effective variable is left out, so that name is
                // offered only once, as a variable.
                foreach (string name in names.Where(name => !document.EffectiveVariables.ContainsKey(name)))
                    yield return new ODataCompletionItem(name, "Named request. Continue with .response to reference its captured response.", ODataCompletionKind.NamedRequest);
                yield break;
            }
            // A non-empty qualifier always ends in a dot, because every qualifier segment in
            // Prefix ends with one, so the index here is never negative.
            int index = qualifier.IndexOf('.');
            if (!names.Contains(qualifier[..index])) yield break;
            // Any other continuation, such as `.response.headers.`, yields nothing.
            switch (qualifier[index..])
            {
                case ".":
                    yield return new ODataCompletionItem("response", "Run the named request to capture a response.", ODataCompletionKind.ResponseMember);
                    break;
                case ".response.":
                    yield return new ODataCompletionItem("body", "The response JSON body. Continue with .$ to select values.", ODataCompletionKind.ResponseMember);
                    yield return new ODataCompletionItem("headers", "The response headers. Continue with a dot and a header name.", ODataCompletionKind.ResponseMember);
                    break;
                case ".response.body.":
                    yield return new ODataCompletionItem("$", "The root of the response JSON body.", ODataCompletionKind.ResponseMember);
                    break;
            }
        }
    }
}
