/*
 * Supports renaming a response variable or named request. Find parses the text, records each
 * reference and declaration with its position, picks the symbol under the cursor, and gathers
 * every symbol of the same kind with that name. Renaming is refused unless that name has exactly
 * one declaration. Validate then checks a proposed name for identifier syntax and for clashes with
 * other declarations of the same kind.
 */
using System.Text.RegularExpressions;

namespace BraneNia.OData;

/// <summary>Safely renames response variables and named-request definitions.</summary>
sealed class ODataRename(ODataRenameOccurrence active,
    IReadOnlyList<ODataRenameOccurrence> occurrences, HashSet<string> declaredNames) {
    static readonly Regex Identifier = new(@"\A[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.Compiled);
    public ODataRenameOccurrence Active { get; } = active;
    public IReadOnlyList<ODataRenameOccurrence> Occurrences { get; } = occurrences;
    public string? Validate(string name) {
        if (!Identifier.IsMatch(name)) return "Use letters, digits, or underscores. Start with a letter or underscore.";
        // The current name is exempt, so re-entering it returns null rather than reporting a
        // clash.
        return name != Active.Name && declaredNames.Contains(name) ? $"'{name}' is already used by another {(Active.IsRequest ? "named request" : "variable")}." : null;
    }
    /// <summary>Resolves a captured variable or named-request definition under the cursor.</summary>
    public static ODataRename? Find(string text, int line, int column) {
        List<ODataRenameOccurrence> symbols = [];
        ODataDocument document = ODataDocument.Parse(text, (referenceLine, start, value) => {
            foreach (Match match in ODataDocument.Variable.Matches(value)) {
                var group = match.Groups[1];
                string id = group.Value.TrimStart();
                int response = id.IndexOf(".response.", StringComparison.Ordinal);
                // For id "login.response.body", response is 5, so name is "login" and the
                // occurrence counts as a request reference.
                string name = response < 0 ? id.TrimEnd() : id[..response];
                // The column skips any leading whitespace: a group at index 2 with value "  ab"
                // gives start + 2 + 4 - 2 = start + 4.
                if (Identifier.IsMatch(name)) symbols.Add(new ODataRenameOccurrence(referenceLine,
                        start + group.Index + group.Length - id.Length, name, response >= 0));
            }
        }, null, (declarationLine, start, name, isRequest) => symbols.Add(
            new ODataRenameOccurrence(declarationLine, start, name, isRequest, true)));
        int index = symbols.FindIndex(symbol => symbol.Contains(line, column));
        if (index < 0) return null;
        var active = symbols[index];
        var scoped = symbols.Where(symbol => symbol.IsRequest == active.IsRequest).ToArray();
        var found = scoped.Where(symbol => symbol.Name == active.Name).ToArray();
        // A request also needs exactly one parsed request with that name, so duplicate request
        // names block the rename.
        if (found.Count(symbol => symbol.IsDeclaration) != 1 || active.IsRequest &&
            document.Requests.Count(request => request.RequestName == active.Name) != 1) return null;
        var names = new HashSet<string>(scoped.Where(symbol => symbol.IsDeclaration)
            .Select(symbol => symbol.Name), StringComparer.Ordinal);
        return new ODataRename(active, found, names);
    }
}
