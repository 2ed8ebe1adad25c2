/*
 * Nested records mirror the capability tree a Language Server Protocol client sends in its
 * initialize request, from completion, symbol and rename support down to workspace edits,
 * alongside a positional deconstructor for request sections.
 */
using System.Text.Json;

namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer
{
    private sealed partial record RequestSection
    {
        /// <summary>
        /// Callers that deconstruct a section receive its name, method and three line positions in
        /// exactly this order.
        /// </summary>
        public void Deconstruct(out string Name, out string Method, out int StartLine, out int Line, out int EndLine)
        {
            Name = this.Name;
            Method = this.Method;
            StartLine = this.StartLine;
            Line = this.Line;
            EndLine = this.EndLine;
        }
    }
    public sealed record InitializeRequest(ClientCapabilities Capabilities);
    public sealed record ClientCapabilities(TextDocumentCapabilities TextDocument, WorkspaceCapabilities Workspace);
    public sealed record TextDocumentCapabilities(
        CompletionCapabilities Completion,
        DocumentSymbolCapabilities DocumentSymbol,
        RenameCapabilities Rename);
    public sealed record CompletionCapabilities(CompletionItemCapabilities CompletionItem, CompletionListCapabilities CompletionList);
    public sealed record CompletionItemCapabilities(bool SnippetSupport);
    /// <summary>
    /// Names completion item properties the client accepts as list-level defaults.
    /// </summary>
    public sealed record CompletionListCapabilities(string[] ItemDefaults);
    public sealed record DocumentSymbolCapabilities(bool HierarchicalDocumentSymbolSupport);
    public sealed record RenameCapabilities(bool PrepareSupport);
    public sealed record WorkspaceCapabilities(WorkspaceEditCapabilities WorkspaceEdit);
    /// <summary>
    /// True when the client accepts versioned document changes in workspace edits.
    /// </summary>
    public sealed record WorkspaceEditCapabilities(bool DocumentChanges);
}
