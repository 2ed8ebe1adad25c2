/*
 * Builds a rename scope for the symbol under the caret. `Find` parses the text and puts braces
 * references and declarations into one occurrence list. It picks the occurrence containing the
 * caret and keeps the same-kind occurrences with the same name. It returns a scope only when that
 * name has exactly one declaration, and for requests exactly one parsed request. `Validate` then
 * checks a proposed name against the identifier pattern and the other declared names of that kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraneNia.OData;

/// <summary>One occurrence in a rename scope.</summary>
internal readonly record struct ODataRenameOccurrence(int Line, int Column, string Name, bool IsRequest, bool IsDeclaration) {
    /// <summary>
    /// The end is inclusive, so a caret right after the last character still matches; Column 4 with
    /// Name "id" covers columns 4 to 6.
    /// </summary>
    internal bool Contains(int line, int column) => Line == line && Column <= column && column <= Column + Name.Length;
}

/// <summary>A complete local rename scope for one document.</summary>
internal sealed class ODataRename {
    /// <summary>
    /// declaredNames holds every declared name of the active kind, including the active name
    /// itself.
    /// </summary>
    public ODataRename(ODataRenameOccurrence active, IReadOnlyList<ODataRenameOccurrence> occurrences, HashSet<string> declaredNames) {
        _declaredNames = declaredNames;
        Active = active;
        Occurrences = occurrences;
    }

    public ODataRenameOccurrence Active { get; }
    public IReadOnlyList<ODataRenameOccurrence> Occurrences { get; }

    /// <summary>Returns an IDE rename message, or null when the name is valid for this scope.</summary>
    /// <param name="name">Requested unqualified name.</param>
    public string? Validate(string name) {
        if (!Identifier.IsMatch(name)) {
            return "Use letters, digits, or underscores. Start with a letter or underscore.";
        }
        // Keeping the current name is allowed, while any other declared name of the same kind is
        // rejected; the comparison is ordinal, so names that differ only in case are distinct.
        return name != Active.Name && _declaredNames.Contains(name) ? $"'{name}' is already used by another {(Active.IsRequest ? "named request" : "variable")}." : null;
    }

    /// <summary>Finds the same-kind complete scope, or null for dynamic, messages, imports, and duplicate names.</summary>
    /// <param name="text">Document text.</param>
    /// <param name="line">Caret line.</param>
    /// <param name="column">Caret column; may be on either brace edge.</param>
    public static ODataRename? Find(string text, int line, int column) {
        List<ODataRenameOccurrence> symbols = [];
        ODataDocument document = ODataDocument.Parse(text, (referenceLine, start, value) => {
            foreach(Match match in ODataDocument.Variable.Matches(value)) {
                Group group = match.Groups[1];
                // Only the start is trimmed so the column of the first non-space character can be
                // computed. A group "  x " at index 2 with length 4 gives trimmed "x " and column
                // start+2+4-2 = start+4.
                string trimmed = group.Value.TrimStart();
                int responseDependence = trimmed.IndexOf(".response.", StringComparison.Ordinal);
                // For a response reference, only the request-name prefix is recorded, as a request
                // occurrence.
                string name = responseDependence < 0 ? trimmed.TrimEnd() : trimmed[..responseDependence];
                // Expressions whose name is not a plain identifier are not recorded, so they can
                // never be renamed.
                if (Identifier.IsMatch(name)) {
                    symbols.Add(new(
                        referenceLine,
                        start + group.Index + group.Length - trimmed.Length,
                        name,
                        responseDependence >= 0,
                        false));
                }
            }
        }, null, (declarationLine, start, name, isRequest) => symbols.Add(new(declarationLine, start, name, isRequest, true)));

        // The first occurrence in list order that contains the caret becomes active.
        int activeIndex = symbols.FindIndex(symbol => symbol.Contains(line, column));
        if (activeIndex < 0) {
            return null;
        }

        ODataRenameOccurrence active = symbols[activeIndex];
        ODataRenameOccurrence[] ofKind = [.. symbols.Where(symbol => symbol.IsRequest == active.IsRequest)];
        ODataRenameOccurrence[] sameName = [.. ofKind.Where(symbol => symbol.Name == active.Name)];
        // A name with no declaration in the text, or with several, has no rename scope.
        if (sameName.Count(symbol => symbol.IsDeclaration) != 1 ||
            (active.IsRequest && document.Requests.Count(request => request.RequestName == active.Name) != 1)) {
            return null;
        }

        // The ordinal set lets `Validate` reject a new name that collides with another declaration
        // of the same kind.
        HashSet<string> declarations = new(
            ofKind.Where(symbol => symbol.IsDeclaration).Select(symbol => symbol.Name),
            StringComparer.Ordinal);
        return new(active, sameName, declarations);
    }

    private static readonly Regex Identifier = new(@"\A[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.Compiled);
    private readonly HashSet<string> _declaredNames;
}
