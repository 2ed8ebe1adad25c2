/*
 * Resolves the caret in an open document to an offset in the request URL and to the schema member
 * under it, and guesses near-miss member names by case-insensitive edit distance. prepareRename
 * and rename both ask ODataRename for what sits at the caret and turn each occurrence into a
 * one-line editor range. Rename checks the new name before it builds edits. It answers with
 * versioned document changes or a plain per-URI map, depending on what the client declared at
 * initialize.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using Newtonsoft.Json;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using BraneNia.OData;

namespace BraneNia.Cli;

/// <summary>Language Server Protocol process for OData URLs.</summary>
internal sealed partial class ODataLanguageServer
{
    /// <summary>
    /// Maps an LSP position to an offset in the request's rewritten URL text. The unsigned cast
    /// rejects negative columns and columns past the part, but allows a column equal to Length, so
    /// a caret right after the last character counts. The service root must be found and must leave
    /// a path segment after it. Example: a part at column 4 with Offset 30 and the caret at
    /// character 9 gives offset 35.
    /// </summary>
    private bool TryGetRequestPosition(CompletionRequest request, ODataEnvironment selected, out RequestTarget target, out int root, out int offset)
    {
        target = default!;
        root = offset = 0;
        if (!TryGetOpenDocument(request.TextDocument, out OpenSnapshot snapshot) ||
            !snapshot.Targets.TryGetValue(request.Position.Line, out target!))
        {
            return false;
        }
        int column = request.Position.Character - target.Part.Column;
        if ((uint)column > (uint)target.Part.Length ||
            !ODataServiceRoot.TryLocate(target.Source.Syntax, target.Text, selected.OrganizationUrl, out root, out _) ||
            root >= target.Source.Syntax.Path.Count)
            return false;
        offset = target.Part.Offset + column;
        return true;
    }

    /// <summary>Finds the entity shape whose navigation or attribute name is being edited.</summary>
    private static (DataverseODataSchema.EntityShape Shape, UrlSpan Span)? FindMember(DataverseODataSchema schema, RequestSource source, int root, int offset)
    {
        (DataverseODataSchema.EntityShape Shape, UrlSpan Span)? found = null;
        // Inside a $filter, the filter completion enumerates the members it would offer, and the
        // callback keeps the last one whose span holds the offset.
        if (ODataFilterCompletion.Find(source.Syntax, source.Text, root, offset) is { } filter)
        {
            filter.GetItems(schema, source.Text, offset, null, (shape, span) =>
            {
                if (ContainsToken(span, offset)) found = (shape, span);
            });
            return found;
        }
        // Outside a filter, the schema binding walks the path from the service root and reports
        // each resolved resource; only resources whose type has a known shape are kept.
        new ODataSchemaBinding(schema, source.Text, (resource, span) =>
        {
            if (ContainsToken(span, offset) && schema.GetShape(resource.Type) is { } shape) found = (shape, span);
        }).FindError(source.Syntax, root);
        return found;
    }

    /// <summary>Finds the word token that contains the offset.</summary>
    private static UrlSpan? FindWord(string text, int offset)
    {
        // Lexing stops at the end token or at the first token that starts past the offset, so it
        // ends near the caret.
        ODataUrlLexer lexer = new(text.AsSpan(), 0);
        for (ODataToken token = lexer.Next(); token.Kind is not ODataTokenKind.End && token.Span.Start <= offset; token = lexer.Next())
            if (token.Kind is ODataTokenKind.Word && ContainsToken(token.Span, offset)) return token.Span;
        return null;
    }

    /// <summary>
    /// Half-open test: for a span 3..7, offsets 3 to 6 match and 7 does not, so a caret just after
    /// a word is outside it.
    /// </summary>
    private static bool ContainsToken(UrlSpan span, int offset) => span.Start <= offset && offset < span.End;

    /// <summary>
    /// Both ends are inclusive, so ranges that only touch at one position count as overlapping.
    /// </summary>
    private static bool Overlaps(Range first, Range second) => Compare(first.Start, second.End) <= 0 && Compare(second.Start, first.End) <= 0;

    private static int Compare(Position first, Position second) =>
        first.Line != second.Line ? first.Line.CompareTo(second.Line) : first.Character.CompareTo(second.Character);

    /// <summary>
    /// CRLF is collapsed first so it is not counted as two breaks, then lone CR becomes LF; "a CRLF
    /// b CR c" gives a, b and c, and a trailing break yields an empty last line.
    /// </summary>
    private static string[] DocumentLines(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');

    /// <summary>Guesses a logical or collection-navigation name within edit-distance limits.</summary>
    private static string? GuessName(ReadOnlySpan<char> misspelled, DataverseODataSchema.EntityShape shape)
    {
        // Names over 128 characters are refused, which also bounds the stack row that EditDistance
        // allocates. Words of five or more characters allow two edits, shorter ones allow one.
        if (misspelled.IsEmpty || misspelled.Length > 128) return null;
        int limit = misspelled.Length >= 5 ? 2 : 1;
        string? guess = null;
        foreach (string candidate in shape.Columns.Select(column => column.Name).Concat(shape.NavigationProperties.Select(property => property.Name)))
        {
            // A length gap larger than the limit already exceeds it, so the distance is not
            // computed.
            if (candidate.Length > 128 || Math.Abs(candidate.Length - misspelled.Length) > limit) continue;
            int distance = EditDistance(misspelled, candidate.AsSpan());
            if (distance <= limit)
            {
                // A candidate that ties the best distance after a guess exists marks the result
                // ambiguous with an empty string, and a strictly closer one replaces it. Example:
                // for "nam", "name" at distance 1 is kept, then "nom" at distance 1 empties the
                // guess and null is returned.
                guess = distance == limit && guess is not null ? "" : candidate;
                limit = distance;
            }
        }
        return string.IsNullOrEmpty(guess) ? null : guess;
    }

    /// <summary>
    /// Single-row Levenshtein distance comparing characters through invariant upper case; diagonal
    /// holds the previous row's value to the left of the current cell, so "abc" against "ABD" gives
    /// 1.
    /// </summary>
    private static int EditDistance(ReadOnlySpan<char> left, ReadOnlySpan<char> right)
    {
        Span<int> distances = stackalloc int[right.Length + 1];
        for (int rightIndex = 0; rightIndex < distances.Length; rightIndex++) distances[rightIndex] = rightIndex;
        for (int leftIndex = 0; leftIndex < left.Length; leftIndex++)
        {
            int diagonal = distances[0];
            distances[0] = leftIndex + 1;
            for (int rightIndex = 0; rightIndex < right.Length; rightIndex++)
            {
                int up = distances[rightIndex + 1];
                distances[rightIndex + 1] = Math.Min(diagonal + (char.ToUpperInvariant(left[leftIndex]) == char.ToUpperInvariant(right[rightIndex]) ? 0 : 1), Math.Min(distances[rightIndex] + 1, up + 1));
                diagonal = up;
            }
        }
        return distances[^1];
    }

    /// <summary>
    /// Answers null, so the client reports nothing renameable, when the server is not ready or
    /// ODataRename finds no target.
    /// </summary>
    [JsonRpcMethod("textDocument/prepareRename", UseSingleObjectParameterDeserialization = true)]
    public PrepareRenameResult? PrepareRename(CompletionRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!initialized || shutdown || !documents.TryGetValue(request.TextDocument.Uri, out OpenSnapshot snapshot) ||
            ODataRename.Find(snapshot.Text, request.Position.Line, request.Position.Character) is not { } renameTarget)
            return null;
        return new PrepareRenameResult(RenameRange(renameTarget.Active), renameTarget.Active.Name);
    }

    [JsonRpcMethod("textDocument/rename", UseSingleObjectParameterDeserialization = true)]
    public WorkspaceEdit? Rename(RenameRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string uri = request.TextDocument.Uri;
        OpenSnapshot snapshot;
        if (!initialized || shutdown || !documents.TryGetValue(uri, out snapshot)) return null;
        ODataRename? renameTarget = ODataRename.Find(snapshot.Text, request.Position.Line, request.Position.Character);
        // Unlike prepareRename, a missing target or an invalid name is reported as an
        // InvalidParams error with a readable message.
        if (renameTarget is null) throw new LocalRpcException("Place the caret on a declared OData variable or named request.") { ErrorCode = (int)JsonRpcErrorCode.InvalidParams };
        string? validation = renameTarget.Validate(request.NewName ?? "");
        if (validation is not null) throw new LocalRpcException(validation) { ErrorCode = (int)JsonRpcErrorCode.InvalidParams };
        if (request.NewName == renameTarget.Active.Name) return null;
        cancellationToken.ThrowIfCancellationRequested();
        // One edit per occurrence, all placed in a single document edit; renaming to the same text
        // has already returned null above.
        TextEdit[] edits = [.. renameTarget.Occurrences.Select(occurrence => new TextEdit(RenameRange(occurrence), request.NewName ?? ""))];
        // Versioned edits carry the snapshot version so the client can refuse them if the document
        // has moved on; otherwise a changes map keyed by URI is sent.
        return versionedWorkspaceEdits
            ? new WorkspaceEdit(null, [new DocumentEdit(new VersionedDocument(uri, snapshot.Version), edits)])
            : new WorkspaceEdit(new Dictionary<string, TextEdit[]>(StringComparer.Ordinal) { [uri] = edits }, null);
    }

    /// <summary>
    /// The range stays on the occurrence's line and spans Name.Length characters from its column.
    /// </summary>
    private static Range RenameRange(BraneNia.OData.ODataRenameOccurrence occurrence) =>
        new(new Position(occurrence.Line, occurrence.Column), new Position(occurrence.Line, occurrence.Column + occurrence.Name.Length));

    public sealed record OpenDocument(TextDocumentItem TextDocument);

    /// <summary>
    /// DidChange uses only the last change's Text, matching the full-document sync advertised at
    /// initialize.
    /// </summary>
    public sealed record ChangeDocument(VersionedDocument TextDocument, TextChange[] ContentChanges);

    public sealed record DocumentRequest(DocumentIdentifier TextDocument);

    public sealed record TextDocumentItem(string Uri, int Version, string Text);

    public sealed record VersionedDocument(string Uri, int Version);

    public sealed record DocumentIdentifier(string Uri);

    public sealed record TextChange(string Text);
}
