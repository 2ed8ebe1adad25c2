/*
 * Analyze reports problems in an OData request text as diagnostics, each with a character start
 * and length. It parses the text once, using callbacks to collect variable references and to
 * report duplicate request names, missing environment entries and ignored metadata. It then checks
 * each reference: one containing ".response" must name a known request, and any other must be an
 * effective or built-in variable. The result is sorted by start.
 */
using System.Text.RegularExpressions;

namespace BraneNia.OData;

internal static class ODataDiagnostics
{
    public static IReadOnlyList<ODataDiagnostic> Analyze(string text, IReadOnlyDictionary<string, string>? environmentVariables = null, string? environmentError = null)
    {
        // Offsets where each line begins, so a parser line and column become an offset into the
        // text; "\r\n" counts as one break, so "a\r\nb" gives [0, 3].
        List<int> lineStarts = [0];
        foreach (Match boundary in Regex.Matches(text, "\r\n|\r|\n"))
            lineStarts.Add(boundary.Index + boundary.Length);

        List<ODataDiagnostic> diagnostics = [];
        List<(int Start, string Reference)> references = [];
        ODataDocument document = ODataDocument.Parse(text,
            (line, column, value) =>
            {
                foreach (Match match in ODataDocument.Variable.Matches(value))
                {
                    Group group = match.Groups[1];
                    string reference = group.Value.Trim();
                    if (reference.Length == 0)
                        continue;

                    // Skips leading whitespace inside the match, so for a group "  host" two is
                    // added and the span starts at "host".
                    int start = lineStarts[line] + column + group.Index + group.Value.Length - group.Value.TrimStart().Length;
                    references.Add((start, reference));
                }
            },
            onDuplicateRequestName: (line, column, name) => diagnostics.Add(new(lineStarts[line] + column, name.Length,
                $"Duplicate request name '{name}'. Choose a unique name.")),
            onMissingEnvironmentEntry: (line, column, length, message) => diagnostics.Add(new(
                lineStarts[line] + column, Math.Min(length, text.Length - lineStarts[line] - column), message)),
            onIgnoredMetadataItem: (line, column, length, message) => diagnostics.Add(new(
                lineStarts[line] + column, Math.Min(length, text.Length - lineStarts[line] - column), message)));

        // Applied before the reference checks below, which read EffectiveVariables.
        if (environmentVariables is not null)
            document.SetEnvironmentVariables(environmentVariables);
        if (environmentError is not null)
            diagnostics.Add(new(0, Math.Min(1, text.Length), $"Invalid odata-client.env.json: {environmentError}"));

        // Unnamed requests are left out, and matching is case-sensitive.
        HashSet<string> requestNames = new(document.Requests.Select(request => request.RequestName).Where(name => name.Length > 0), StringComparer.Ordinal);
        string[] variableNames = document.EffectiveVariables.Keys.Concat(ODataBuiltInVariables.All.Keys).ToArray();

        foreach ((int start, string reference) in references)
        {
            if (reference.Contains(".response"))
            {
                string name;
                // ValidateSelector returns the request name; a malformed selector is reported
                // across the whole reference.
                try { name = ODataResponseReferences.ValidateSelector(reference); }
                catch (FormatException exception) { diagnostics.Add(new(start, reference.Length, exception.Message)); continue; }

                if (!requestNames.Contains(name))
                    diagnostics.Add(Unknown(start, name, "named request", requestNames));
                continue;
            }

            if (!document.EffectiveVariables.ContainsKey(reference) && !ODataBuiltInVariables.All.ContainsKey(reference))
                diagnostics.Add(Unknown(start, reference, "variable", variableNames));
        }

        return diagnostics.OrderBy(diagnostic => diagnostic.Start).ToArray();
    }

    private static ODataDiagnostic Unknown(int start, string name, string kind, IEnumerable<string> candidates)
    {
        // Two are taken only to tell one match from several, so a quick fix is offered only when
        // exactly one candidate is close.
        string[] suggestions = candidates.Where(candidate => IsClose(name, candidate)).Take(2).ToArray();
        string? quickFix = suggestions.Length == 1 ? suggestions[0] : null;
        return new(start, name.Length, $"Unknown {kind} '{name}'.", quickFix);
    }

    /// <summary>
    /// True when names differ only in case, by one substituted, inserted or removed character, or
    /// by one swap of adjacent characters.
    /// </summary>
    private static bool IsClose(string left, string right)
    {
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            return true;

        int distance = Math.Abs(left.Length - right.Length);
        if (distance > 1)
            return false;
        // After the swap, left is the shorter name.
        if (left.Length > right.Length)
            (left, right) = (right, left);

        int index = 0;
        while (index < left.Length && left[index] == right[index])
            index++;
        if (left.Length == right.Length)
        {
            if (index == left.Length)
                return true;
            // One substitution at the first mismatch.
            if (string.CompareOrdinal(left, index + 1, right, index + 1, left.Length - index - 1) == 0)
                return true;
            // Adjacent swap, e.g. "hsot" against "host".
            return index + 1 < left.Length && left[index] == right[index + 1] && left[index + 1] == right[index]
                && string.CompareOrdinal(left, index + 2, right, index + 2, left.Length - index - 2) == 0;
        }

        // One extra character in the longer name: "hst" against "host" matches "st" after the
        // shared prefix "h".
        return string.CompareOrdinal(left, index, right, index + 1, left.Length - index) == 0;
    }
}
