/*
 * Finds completion ranges and candidates for "{{...}}" references on one document line, using only
 * the text before the cursor. TryGetSpan handles variable names and request-name qualifiers.
 * TryGetCapturedSpan handles deeper headers and body paths. StartsResponseSegment uses both to
 * decide whether a just-typed '.' or '[' should open completion. GetItems turns a qualifier into
 * candidates. Both span methods return false on comment lines. Their replacement range runs from
 * the segment start to past the cursor, over the rest of the word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraneNia.OData
{
    /// <summary>One item for LSP completion.</summary>
    internal readonly record struct ODataCompletionItem(string Text, string Description, ODataCompletionKind Kind);

    /// <summary>Cursor grammar and candidates for response references; protocol layers only wrap it.</summary>
    internal static class ODataCompletion
    {
        /// <summary>A dot or subscript immediately before the cursor can start a response-reference segment.</summary>
        public static bool StartsResponseSegment(string line, int column, char character)
        {
            // The column is the index just after the cursor. The character must be the one right
            // before it and must be '.' or '['.
            if (column <= 0 || column > line.Length || line[column - 1] != character || character is not ('.' or '[')) { return false; }
            if (TryGetCapturedSpan(line, column, out _, out _, out _, out _)) { return true; }
            // Otherwise only a dot that completes "name.", "name.response." or
            // "name.response.body." qualifies. Example: "{{orders.response." gives ".response."
            // after the first dot, which returns true.
            if (character != '.' || !TryGetSpan(line, column, out _, out _, out var qualifier)) { return false; }
            var dot = qualifier.IndexOf('.');
            return dot >= 0 && qualifier.Substring(dot) is "." or ".response." or ".response.body.";
        }

        /// <summary>
        /// Group 1 holds up to three dot-terminated identifiers. Group 2 holds the partial word at
        /// the cursor, which may start with '$'. The \z anchor ties the match to the cursor.
        /// </summary>
        private static readonly Regex Prefix = new(@"\{\{[ \t]*((?:[A-Za-z_][A-Za-z0-9_]*\.){0,3})(\$?[A-Za-z0-9_]*)\z", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the request name and group 2 a header segment. Group 3 is the finished body
        /// path from '$' through member, index, '*' or quoted-key steps. Group 4 is the partial
        /// body segment being typed.
        /// </summary>
        private static readonly Regex CapturedPrefix = new(@"\{\{[ \t]*([A-Za-z_][A-Za-z0-9_]*)\.response\.(?:headers(\.[A-Za-z0-9_-]*)|body\.(\$(?:\.[A-Za-z_][A-Za-z0-9_]*|\[(?:[0-9]+|\*|'(?:[^'\\\{\}]|\\.)*'|""(?:[^""\\\{\}]|\\.)*"")\])*)(\.[A-Za-z0-9_]*|\[[0-9*]*))\z", RegexOptions.Compiled);

        /// <summary>Replacement range and cursor-local expression qualifier for the document line.</summary>
        public static bool TryGetCapturedSpan(string line, int column, out int start, out int length,
            out string name, out string path)
        {
            start = length = 0; name = path = "";
            if (ODataSyntax.IsComment(line.TrimStart())) { return false; }
            // The column must lie between 0 and the line length, because Substring throws
            // otherwise.
            var match = CapturedPrefix.Match(line.Substring(0, column));
            if (!match.Success) { return false; }
            // The edited segment is the header part when the headers branch matched, otherwise the
            // trailing body segment. The path returned excludes that segment.
            name = match.Groups[1].Value; var segment = match.Groups[2].Success ? match.Groups[2] : match.Groups[4]; path = match.Groups[3].Value;
            // The range starts at the segment's leading '.' or '[', so that character is replaced
            // too.
            start = segment.Index; var end = column;
            while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] is '*' or '-' or '_')) { end++; }
            // The closing ']' is included only for a subscript segment, so completing "[0" over
            // "[0]" leaves no stray bracket.
            if (line[start] == '[' && end < line.Length && line[end] == ']') { end++; }
            length = end - start;
            return true;
        }

        public static bool TryGetSpan(string line, int column, out int start, out int length, out string qualifier)
        {
            start = length = 0; qualifier = "";

            // Completion is intentionally unavailable in comments.
            if (ODataSyntax.IsComment(line.TrimStart())) { return false; }

            var match = Prefix.Match(line.Substring(0, column));
            if (!match.Success) { return false; }
            qualifier = match.Groups[1].Value;
            // Three dots are only allowed as "x.response.body.", so "a.b.c." yields no span.
            if (qualifier.Count(c => c == '.') == 3 && !qualifier.EndsWith(".response.body.", StringComparison.Ordinal)) { return false; }
            start = match.Groups[2].Index;
            var end = column;
            // With an empty partial word right before a '$', the '$' is included, so accepting "$"
            // does not duplicate it.
            if (end == start && end < line.Length && line[end] == '$') { end++; }
            while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '_')) { end++; }
            length = end - start;
            return true;
        }

        /// <summary>Variables first, then uniquely named requests whose responses can be referenced.</summary>
        public static IEnumerable<ODataCompletionItem> GetItems(ODataDocument document, string qualifier)
        {
            // Request names that are empty or used more than once are left out completely.
            var names = document.Requests
                .Where(r => r.RequestName.Length != 0)
                .GroupBy(r => r.RequestName, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .Select(group => group.Key)
                .ToList();
            if (qualifier.Length == 0)
            {
                // Document variables shadow environment variables.
                foreach (var name in document.Variables.Keys) { yield return new ODataCompletionItem(name, "Document variable.", ODataCompletionKind.DocumentVariable); }
                // Environment variables that a document variable of the same name shadows are
                // skipped.
                foreach (var name in document.EnvironmentVariables.Keys.Where(name => !document.Variables.ContainsKey(name))) { yield return new ODataCompletionItem(name, "Variable from the selected environment profile.", ODataCompletionKind.EnvironmentVariable); }
                foreach (var variable in ODataBuiltInVariables.All) { yield return new ODataCompletionItem(variable.Key, variable.Value.Description, ODataCompletionKind.BuiltInVariable); }
                // Uniquely named requests not shadowed by a variable.
                foreach (var name in names.Where(name => !document.EffectiveVariables.ContainsKey(name)))
                { yield return new ODataCompletionItem(name, "Named request. Continue with .response to reference its captured response.", ODataCompletionKind.NamedRequest); }
                yield break;
            }
            // Complete from the document's unique request captures and retained response members.
            var dot = qualifier.IndexOf('.'); if (!names.Contains(qualifier.Substring(0, dot))) { yield break; }
            // A non-empty qualifier is expected to contain a dot, as TryGetSpan produces. Any
            // suffix other than the three listed yields nothing, as does a request name not in the
            // unique list.
            switch (qualifier.Substring(dot))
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
