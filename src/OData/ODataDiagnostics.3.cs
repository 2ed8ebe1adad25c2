/*
 * Checks a request file without a schema or live request: parser callbacks turn line and column
 * positions into string offsets and collect variable references, which are checked only after
 * parsing, once all request names and variables are known. References containing .response must
 * name an existing request; others must be a known or built-in variable. Findings come back sorted
 * by offset.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System;

namespace BraneNia.OData
{
    using LineStarts = IReadOnlyList<int>;

    /// <summary>
    /// A finding for one odata-client.http document. Ranges are in C# string indexes,
    /// which is also the unit used by Visual Studio's text buffer.
    /// </summary>
    readonly record struct ODataDiagnostic( int Start, int Length, string Message, string? Replacement = null );

    /// <summary>
    /// Performs editor-side checks that do not require an organization schema or
    /// a live request. Only the form and the request name of references to earlier
    /// OData responses are checked here because those responses are produced when the file is run.
    /// </summary>
    static class ODataDiagnostics
    {
        public static IReadOnlyList<ODataDiagnostic> Analyze(
            string text, IReadOnlyDictionary<string, string>? environmentVariables = null,
            string? environmentError = null
        )
        {
            // Offsets where each line begins; \r\n is tried first so a CRLF pair counts once, e.g.
            // "a\r\nb" gives [0, 3].
            LineStarts lineStarts = [0, .. from Match in Regex.Matches(text, "\r\n|\r|\n").Cast<Match>()
                select Match.Index + Match.Length ];

            List<ODataDiagnostic> diagnostics = [];
            List<(int Start, string Reference)> references = [];
            // Parser error and warning lengths are clamped so a range never runs past the end of
            // the text.
            ODataDocument document = ODataDocument.Parse(text,
                addReference: (line, column, value) =>
                {
                    foreach(Match match in ODataDocument.Variable.Matches( value) )
                    {
                        Group reference = match.Groups[1];
                        string name = reference.Value.Trim();
                        // Whitespace-only names are skipped, and the start skips leading spaces:
                        // for ' host ' at index 2 of the value, it is column + 3.
                        if( name.Length != 0 )
                            references.Add((lineStarts[line] + column + reference.Index +
                                reference.Value.Length - reference.Value.TrimStart().Length, name));
                    }
                },
                duplicate: (line, column, name) => diagnostics.Add(new(lineStarts[line] + column,
                    name.Length, $"Duplicate request name '{name}'. Choose a unique name.")),
                reportParserError: (line, column, length, message) => diagnostics.Add(
                    new( lineStarts[line] + column, Math.Min(length, text.Length -
                        lineStarts[line] - column), message ) ),
                reportWarning: (line, column, length, message) => diagnostics.Add(new(lineStarts[line] + column,
                    Math.Min(length, text.Length - lineStarts[line] - column), message)) );

            // Must precede reading EffectiveVariables below so environment values count as known
            // variables.
            if( environmentVariables != null )
                document.SetEnvironmentVariables(environmentVariables);
            // A settings error has no position in this text, so it marks the first character, or
            // nothing when the text is empty.
            if( environmentError != null )
                diagnostics.Add(new(0, Math.Min(1, text.Length),
                    $"Invalid odata-client.env.json: {environmentError}"));

            // Unnamed requests are left out, and matching is ordinal.
            HashSet<string> requests = new(from request in document.Requests
                                           select request.RequestName
                                           into name
                                           where name.Length != 0
                                           select name,
                StringComparer.Ordinal );
            string[] variables = [ .. document.EffectiveVariables.Keys, .. ODataBuiltInVariables.All.Keys ];
            foreach ((int start, string reference) in references)
                if( reference.Contains(".response") )
                {
                    string id;
                    try
                    {
                        // Yields the referenced request name; a malformed selector is reported
                        // over the whole reference and not checked further.
                        id = ODataResponseReferences.ValidateSelector(reference);
                    }
                    catch(FormatException error)
                    {
                        diagnostics.Add(new(start, reference.Length, error.Message));
                        continue;
                    }
                    if( !requests.Contains(id) )
                        diagnostics.Add(Unknown(start, id, "named request", requests));
                }
                else if( !document.EffectiveVariables.ContainsKey(reference) &&
                    !ODataBuiltInVariables.All.ContainsKey(reference) )
                    diagnostics.Add(Unknown(start, reference, "variable", variables));

            // OrderBy is stable, so findings at one offset keep the order they were added in.
            return [ .. diagnostics.OrderBy(diagnostic => diagnostic.Start) ];
        }

        /// <summary>
        /// A replacement is offered only when exactly one candidate is close; Take(2) is enough to
        /// detect ambiguity.
        /// </summary>
        static ODataDiagnostic Unknown(int start, string name, string kind, IEnumerable<string> candidates)
        {
            string[] suggestions = [ .. candidates.Where(candidate => IsClose(name, candidate)).Take(2) ];
            return new(start, name.Length, $"Unknown {kind} '{name}'.",
                suggestions.Length == 1 ? suggestions[0] : null);
        }

        /// <summary>
        /// True for a case-only difference, or a case-sensitive single substitution, adjacent swap
        /// or insertion; after the swap left is the shorter name and index the shared prefix
        /// length.
        /// </summary>
        static bool IsClose(string left, string right)
        {
            if( string.Equals(left, right, StringComparison.OrdinalIgnoreCase) )
                return true;
            if( Math.Abs(left.Length - right.Length) > 1 )
                return false;
            if( left.Length > right.Length )
                (left, right) = (right, left);
            int index = 0;
            while( index < left.Length && left[index] == right[index] )
                index++;
            // E.g. "hots" vs "host" stops at index 2 and matches by swapping 't' and 's'.
            if( left.Length == right.Length )
                return index == left.Length || string.CompareOrdinal(left, index + 1, right, index + 1,
                    left.Length - index - 1) == 0 || index + 1 < left.Length && left[index] ==
                    right[index + 1] && left[index + 1] == right[index] &&
                    string.CompareOrdinal(left, index + 2, right, index + 2, left.Length - index - 2) == 0;
            // Right has one extra character at index: "hst" vs "host" stops at 1, then "st"
            // matches right from 2.
            return string.CompareOrdinal(left, index, right, index + 1, left.Length - index) == 0;
        }
    }
}
