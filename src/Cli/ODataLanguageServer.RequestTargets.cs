/*
 * Per-line request records built by the language server. A target ties one line's URL part to all
 * parts of its request and to the shared parsed source, and maps URL spans back to editor ranges.
 * The source caches schema-binding diagnostics per schema instance.
 */
namespace BraneNia.Cli;

using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using BraneNia.OData;

internal sealed partial class ODataLanguageServer
{
    private sealed record RequestTarget(
        ODataTargetPart Part,
        ODataTargetPart[] Parts,
        string? Method,
        RequestSource Source)
    {
        public ODataTargetPart Part { get; init; } = Part;

        public ODataTargetPart[] Parts { get; init; } = Parts;

        public string? Method { get; init; } = Method;

        public RequestSource Source { get; init; } = Source;

        public string Text => Source.Text;

        /// <summary>
        /// An empty span collapses to its start. Otherwise the start prefers the next part at a
        /// boundary, while the end stays on the earlier part.
        /// </summary>
        public Range Map(UrlSpan span)
        {
            var start = PositionAt(Parts, span.Start, preferNext: true);
            return new Range(
                start,
                span.Start == span.End ? start : PositionAt(Parts, span.End, false));
        }

        private static Position PositionAt(
            ODataTargetPart[] parts,
            int offset,
            bool preferNext)
        {
            foreach (var part in parts)
            {
                var end = part.Offset + part.Length;
                if (offset < end || (offset == end && !preferNext))
                    return new Position(
                        part.Line,
                        part.Column + Math.Max(0, offset - part.Offset));
            }
            var last = parts[^1];
            return new Position(last.Line, last.Column + last.Length);
        }
    }

    private sealed record RequestSource(
        string Text,
        ODataUrlSyntax Syntax,
        ODataUrlError? Validation)
    {
        private DataverseODataSchema? boundSchema;
        private ODataUrlError? diagnostic;

        /// <summary>
        /// The binding is recomputed only when a different schema instance is passed, so refreshes
        /// with the same schema reuse the stored diagnostic.
        /// </summary>
        public ODataUrlError? Bind(DataverseODataSchema schema, int index)
        {
            if (!ReferenceEquals(boundSchema, schema))
            {
                diagnostic = new ODataSchemaBinding(schema, Text, null).FindError(Syntax, index);
                boundSchema = schema;
            }
            return diagnostic;
        }
    }

    public readonly record struct Range(Position Start, Position End);

    /// <summary>
    /// A severity of 1 is Error in LSP.
    /// </summary>
    internal sealed record Diagnostic(
        Range Range,
        string Message,
        int Severity = 1)
    {
        public string Source => "BraneNia OData";
    }

    public sealed record RenameRequest(
        DocumentIdentifier TextDocument,
        Position Position,
        string NewName);

    public sealed record CodeActionRequest(
        DocumentIdentifier TextDocument,
        Range Range);

    private sealed partial record RequestSection(
        string Name,
        string Method,
        int StartLine,
        int Line,
        int EndLine);
}
