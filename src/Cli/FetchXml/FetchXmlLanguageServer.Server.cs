/*
 * The language server's state and its handlers. Documents are kept by Uri as FetchXmlEditorDocument
 * snapshots (full text on every change). The environment comes only from the client's
 * branenia/fetchxml/setEnvironment; with none, or with no loaders, the grammar-only features still
 * answer. Metadata comes from the three caches RunAsync builds: a lookup that is still loading
 * answers null, and when the load finishes the open documents' diagnostics are computed again and
 * published if they changed.
 */
using StreamJsonRpc;
using BraneNia.Connections;
using BraneNia.Environments;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    public sealed record InitializeResult(ServerCapabilities Capabilities, ServerInfo ServerInfo);

    /// <summary>
    /// Serialised in camelCase through the protocol context, so the property names become the LSP
    /// capability names.
    /// </summary>
    public sealed record ServerCapabilities(
        string PositionEncoding,
        TextDocumentSync TextDocumentSync,
        CompletionOptions CompletionProvider,
        bool HoverProvider,
        bool DocumentFormattingProvider,
        bool DocumentRangeFormattingProvider,
        bool FoldingRangeProvider);

    private readonly JsonRpc rpc;
    private readonly SynchronizationContext dispatcher;
    private readonly ODataMetadataCache<ODataEnvironment, HashSet<string>>? tables;
    private readonly ODataMetadataCache<(ODataEnvironment Environment, string LogicalName), ExplorerTableMetadata>? table;
    private readonly ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column, string MetadataType), DataverseChoiceOptions>? choices;
    /// <summary>
    /// Keyed by the client's URI string, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, FetchXmlEditorDocument> documents = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending loads that already have a refresh continuation, so a load seen by many lookups
    /// triggers only one refresh.
    /// </summary>
    private readonly HashSet<Task> observed = [];
    /// <summary>
    /// Its result records whether shutdown came first. RunContinuationsAsynchronously keeps
    /// RunAsync's continuation from running inside the exit handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool initialized;
    private bool shutdown;
    /// <summary>
    /// Null until the client selects an environment, and every metadata lookup is keyed by it.
    /// </summary>
    private ODataEnvironment? environment;

    public FetchXmlLanguageServer(
        JsonRpc rpc,
        SynchronizationContext dispatcher,
        ODataMetadataCache<ODataEnvironment, HashSet<string>>? tables,
        ODataMetadataCache<(ODataEnvironment Environment, string LogicalName), ExplorerTableMetadata>? table,
        ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column, string MetadataType), DataverseChoiceOptions>? choices)
    {
        this.rpc = rpc;
        this.dispatcher = dispatcher;
        this.tables = tables;
        this.table = table;
        this.choices = choices;
    }

    [JsonRpcMethod("initialize", UseSingleObjectParameterDeserialization = true)]
    public InitializeResult Initialize(System.Text.Json.JsonElement parameters)
    {
        // A second initialize is rejected with InvalidRequest.
        if (initialized)
            throw new LocalRpcException("The language server is already initialized.") { ErrorCode = (int)StreamJsonRpc.Protocol.JsonRpcErrorCode.InvalidRequest };
        initialized = true;
        // Advertises UTF-16 positions and open/close with full-text sync (kind 1). It also offers
        // completion triggered by the listed characters, hover, formatting, range formatting and
        // folding.
        return new(
            new("utf-16", new(true, 1), new(["<", " ", "\"", "'", "/", ".", ">"]), true, true, true, true),
            new("BraneNia FetchXML"));
    }

    [JsonRpcMethod("initialized")]
    public void Initialized()
    {
    }

    [JsonRpcMethod("shutdown")]
    public void Shutdown()
    {
        // Once this flag is set, opens and changes are ignored, and with the documents cleared,
        // later requests answer empty.
        shutdown = true;
        documents.Clear();
    }

    [JsonRpcMethod("exit")]
    public void Exit() => exit.TrySetResult(shutdown);

    [JsonRpcMethod("textDocument/didOpen", UseSingleObjectParameterDeserialization = true)]
    public Task DidOpen(OpenDocument notification)
    {
        if (shutdown)
            return Task.CompletedTask;
        var item = notification.TextDocument;
        // Reopening a URI replaces its snapshot and publishes its diagnostics again.
        var document = documents[item.Uri] = new FetchXmlEditorDocument(item.Version, item.Text);
        return PublishAsync(item.Uri, document);
    }

    [JsonRpcMethod("textDocument/didChange", UseSingleObjectParameterDeserialization = true)]
    public Task DidChange(ChangeDocument notification)
    {
        var uri = notification.TextDocument.Uri;
        // Changes carry the whole text (the server announces full synchronisation); the last one wins.
        if (shutdown || !documents.ContainsKey(uri) || notification.ContentChanges.Length == 0)
            return Task.CompletedTask;
        var document = documents[uri] = new FetchXmlEditorDocument(notification.TextDocument.Version, notification.ContentChanges[^1].Text);
        return PublishAsync(uri, document);
    }

    [JsonRpcMethod("textDocument/didClose", UseSingleObjectParameterDeserialization = true)]
    public Task DidClose(CloseDocument notification)
    {
        // Closing publishes an empty list, which clears the client's diagnostics for that URI; for
        // an unknown URI nothing is sent.
        return documents.Remove(notification.TextDocument.Uri)
            ? rpc.NotifyWithParameterObjectAsync("textDocument/publishDiagnostics", new DiagnosticNotification(notification.TextDocument.Uri, []))
            : Task.CompletedTask;
    }

    [JsonRpcMethod("textDocument/completion", UseSingleObjectParameterDeserialization = true)]
    public CompletionItem[] Completion(CompletionRequest request)
        => documents.TryGetValue(request.TextDocument.Uri, out var document) ? document.Complete(request.Position, BindMetadata()) : [];

    [JsonRpcMethod("textDocument/hover", UseSingleObjectParameterDeserialization = true)]
    public HoverResult? Hover(CompletionRequest request)
        => documents.TryGetValue(request.TextDocument.Uri, out var document) ? document.Hover(request.Position, BindMetadata) : null;

    [JsonRpcMethod("textDocument/formatting", UseSingleObjectParameterDeserialization = true)]
    public TextEdit[] Formatting(FormattingRequest request, CancellationToken token)
        => documents.TryGetValue(request.TextDocument.Uri, out var document) ? document.Format(request.Options, null, token) : [];

    [JsonRpcMethod("textDocument/rangeFormatting", UseSingleObjectParameterDeserialization = true)]
    public TextEdit[] RangeFormatting(RangeFormattingRequest request, CancellationToken token)
        => documents.TryGetValue(request.TextDocument.Uri, out var document) ? document.Format(request.Options, request.Range, token) : [];

    [JsonRpcMethod("textDocument/foldingRange", UseSingleObjectParameterDeserialization = true)]
    public FoldingRange[] FoldingRanges(DocumentRequest request)
        => documents.TryGetValue(request.TextDocument.Uri, out var document) ? document.Fold() : [];

    [JsonRpcMethod("branenia/fetchxml/setEnvironment", UseSingleObjectParameterDeserialization = true)]
    public Task SetEnvironment(EnvironmentSelection selection)
    {
        // A blank name or URL means no environment. The URL is parsed before the comparison below,
        // and only a real change refreshes the diagnostics of every open document.
        ODataEnvironment? selected = string.IsNullOrWhiteSpace(selection.Name) || string.IsNullOrWhiteSpace(selection.OrganizationUrl)
            ? null
            : new(selection.Name, EnvironmentProfile.ParseOrganizationUrl(selection.OrganizationUrl));
        if (selected == environment)
            return Task.CompletedTask;
        environment = selected;
        return RefreshAsync();
    }

    /// <summary>
    /// The ways to link <c>linked</c> under <c>parent</c>; null when the environment or the parent's metadata is
    /// unavailable. Unlike the editor features, this waits for the metadata it needs.
    /// </summary>
    [JsonRpcMethod("branenia/fetchxml/relationships", UseSingleObjectParameterDeserialization = true)]
    public async Task<FetchXmlRelationshipChoice[]?> Relationships(RelationshipRequest request)
    {
        // Without a selected environment or a per-table cache there is nothing to load, so the
        // answer is null.
        if (environment is not { } selected || table is null)
            return null;
        // Waits for the table-name list first, when that cache exists, and then for both tables'
        // metadata.
        if (tables is not null)
            await WaitAsync(tables.GetOrLoad(selected).Pending);
        await WaitAsync(table.GetOrLoad((selected, request.Parent)).Pending);
        await WaitAsync(table.GetOrLoad((selected, request.Linked)).Pending);
        // If the environment changed during the waits, this returns null rather than choices for
        // the old one.
        return selected == environment ? BindMetadata()?.RelationshipChoices(request.Parent, request.Linked) : null;

        static async Task WaitAsync(Task? pending)
        {
            // The empty continuation swallows a faulted or cancelled load so waiting never throws,
            // and the lookup then sees whatever the cache holds.
            if (pending is not null)
                await pending.ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>Metadata for the selected environment as the caches hold it now; null without an environment.</summary>
    private FetchXmlMetadataBinding? BindMetadata()
    {
        if (environment is not { } selected || table is null)
            return null;
        // Names stay null when there is no table-name cache, and, as the cache answers, while the
        // list is still loading.
        var names = tables is null ? null : Observe(tables.GetOrLoad(selected));
        return new FetchXmlMetadataBinding(
            names,
            name => Observe(table.GetOrLoad((selected, name))),
            null,
            choices is null ? null : (column, type) => Observe(choices.GetOrLoad((selected, column, type))));
    }

    /// <summary>Hands back what the cache holds and, once a pending load ends, refreshes the diagnostics.</summary>
    private T Observe<TKey, T>(ODataMetadataCache<TKey, T>.Snapshot snapshot) where T : class
    {
        var pending = snapshot.Pending;
        // Add returns false for a load already watched, so each pending task gets one
        // continuation.
        if (pending is not null && observed.Add(pending))
            pending.ContinueWith(_ => dispatcher.Post(async _ =>
            {
                observed.Remove(pending);
                // No refresh happens after shutdown or once the connection has ended.
                if (shutdown || rpc.Completion.IsCompleted)
                    return;
                try
                {
                    await RefreshAsync();
                }
                catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException)
                {
                    // The client went away before the finished load was observed.
                }
            }, null), TaskScheduler.Default);
        return snapshot.Value;
    }

    private async Task RefreshAsync()
    {
        // Iterates over a copy, because each awaited publish may let other handlers change
        // documents.
        foreach (var (uri, document) in documents.ToArray())
            await PublishAsync(uri, document);
    }

    /// <summary>Publishes XML and grammar diagnostics, and the metadata ones when the XML is well formed, if they changed.</summary>
    private Task PublishAsync(string uri, FetchXmlEditorDocument document)
    {
        // Copies the parsed diagnostics, so metadata validation adds to this list rather than to
        // the document's own.
        var found = document.Document.Diagnostics.ToList();
        // Metadata checks run only when no code starts with "XML:", that is, only for well-formed
        // XML.
        if (!found.Any(diagnostic => diagnostic.Code.StartsWith("XML:", StringComparison.Ordinal)))
            BindMetadata()?.Validate(document.Document.Root, found);
        // Offsets from the snapshot are turned into positions in that same snapshot's text.
        var diagnostics = found
            .Select(diagnostic => new Diagnostic(new Range(document.PositionAt(diagnostic.Start), document.PositionAt(diagnostic.Start + diagnostic.Length)), diagnostic.Code, diagnostic.Message))
            .ToArray();
        // UpdateDiagnostics reports whether the set changed, and an unchanged set sends nothing.
        // The version ties the diagnostics to the snapshot they were computed from.
        return document.UpdateDiagnostics(diagnostics)
            ? rpc.NotifyWithParameterObjectAsync("textDocument/publishDiagnostics", new DiagnosticNotification(uri, diagnostics, document.Version))
            : Task.CompletedTask;
    }
}
