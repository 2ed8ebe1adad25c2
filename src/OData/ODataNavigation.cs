/*
 * Maps a caret position to braces expressions for navigation. Both public methods parse the whole
 * text with `ODataDocument.Parse`, whose callback delivers each value segment with its line and
 * start column, and use `FindInValue` to pick the match under the caret on the requested line.
 * `FindDefinition` also records variable and request declarations by name. It then maps the
 * expression to a variable declaration, or for a response reference to the declaration of its
 * request, provided that request name is unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraneNia.OData;

/// <summary>One variable expression occurrence on one document line.</summary>
internal readonly record struct ODataReference(int Column, int Length, string Expression);

/// <summary>Finds navigation targets from OData braces.</summary>
internal static class ODataNavigation {

    /// <summary>Finds the braces expression containing <paramref name="column"/>.</summary>
    /// <param name="text">Document text.</param>
    /// <param name="line">Zero-based line.</param>
    /// <param name="column">Zero-based UTF-16 caret column.</param>
    public static ODataReference? FindReference(string text, int line, int column) {
        ODataReference? reference = null;
        ODataDocument.Parse(text, (referenceLine, start, value) => {
            if (referenceLine == line) {
                ODataReference? match = FindInValue(value, start, column, false);
                // A later match on the same line replaces an earlier one, while a segment without
                // a match keeps the previous result.
                reference = match ?? reference;
            }
        });
        return reference;
    }

    /// <summary>Finds the variable or named request that a braces expression designates.</summary>
    /// <param name="text">Document text.</param>
    /// <param name="line">Zero-based line.</param>
    /// <param name="column">Zero-based UTF-16 column.</param>
    public static (int Line, int Column)? FindDefinition(string text, int line, int column) {
        // Later declarations of the same name overwrite earlier ones in these maps.
        Dictionary<string, (int Line, int Column)> variables = new(StringComparer.Ordinal);
        Dictionary<string, (int Line, int Column)> requests = new(StringComparer.Ordinal);
        string? expression = null;
        ODataDocument document = ODataDocument.Parse(text, (referenceLine, start, value) => {
            if (referenceLine == line) {
                // Passing includeEnd as true lets a caret just past the closing brace still select
                // the expression.
                string? name = FindInValue(value, start, column, true)?.Expression;
                expression = name ?? expression;
            }
        }, null, (declarationLine, declarationColumn, name, isRequest) => (isRequest ? requests : variables)[name] = (declarationLine, declarationColumn));
        if (expression == null) {
            return null;
        }

        // The text before ".response." is the request name; for example "login.response.body"
        // yields "login".
        int separator = expression.IndexOf(".response.", StringComparison.Ordinal);
        if (separator < 0) {
            return variables.TryGetValue(expression, out (int Line, int Column) variable) ? variable : null;
        }

        string requestName = expression[..separator];
        return document.Requests.Count(request => request.RequestName == requestName) == 1 &&
               requests.TryGetValue(requestName, out (int Line, int Column) request) ? request : null;
    }

    /// <summary>
    /// Columns are made absolute by adding the segment start. A match that the caret is inside wins
    /// over one it only touches at the end. For "{{a}}{{b}}" at start 0 and column 5, the first
    /// match hits at its end, then the second spans 5 to 10 and replaces it with b.
    /// </summary>
    private static ODataReference? FindInValue(string value, int start, int column, bool includeEnd) {
        ODataReference? result = null;
        foreach(Match match in ODataDocument.Variable.Matches(value)) {
            int absolute = start + match.Index;
            if (column >= absolute &&
                (column < absolute + match.Length || (includeEnd && column == absolute + match.Length)) &&
                (result is null || column < absolute + match.Length)) {
                result = new(absolute, match.Length, match.Groups[1].Value.Trim());
            }
        }
        return result;
    }
}
