/*
 * Runs a JSON-RPC language server over standard input and output for OData documents. It keeps
 * open document text in memory and answers completion, hover, signature help, symbol, folding and
 * rename requests by passing that text to service classes. `initialize` sets the workspace root,
 * language index, connections, active connection and metadata mode. `initialized` creates the
 * diagnostics lifetime and `shutdown` cancels it. Opening or changing a document, or switching
 * environment, starts a diagnostics publish for every open document without awaiting it. Progress
 * is logged to a file beside the executable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;
using BraneNia.Cli.Configuration;
using BraneNia.Connections;
using BraneNia.Odata.Language;
using BraneNia.Odata.Schema;

namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer
{
    private readonly JsonRpc _rpc;
    private readonly StreamWriter _logWriter;
    /// <summary>
    /// Keyed by URI with case ignored. Requests for a URI not in this map fall back to reading the
    /// file from disk in Document.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServerDocument> _openDocuments = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Started with the diagnostics lifetime token in InitializedAsync and completed in
    /// ShutdownAsync before that lifetime is disposed.
    /// </summary>
    private readonly JsonRpcMessageHandler _diagnosticsDrainHandler = new();
    /// <summary>
    /// Null before `initialized` and after `shutdown`. While it is non-null and not cancelled,
    /// diagnostics may be published. It is only read or swapped under _diagnosticsSync.
    /// </summary>
    private CancellationTokenSource? _diagnosticsLifetime;
    private readonly object _diagnosticsSync = new();
    private LanguageIndex? _languageIndex;
    private List<XrmConnection>? _connections;
    private XrmConnection? _activeConnection;
    private Uri? _workspaceRoot;
    /// <summary>
    /// Starts as Current and is replaced by InitializeAsync and SwitchEnvironmentAsync. Completion
    /// and the schema lookups read it on every call.
    /// </summary>
    private PublicMetadataMode _metadataMode = PublicMetadataMode.Current;
    /// <summary>
    /// The catalog's message callback discards every message, so nothing from it reaches the log
    /// file.
    /// </summary>
    private readonly XrmPublicSchemaCatalog _publicSchemaCatalog = new(message => { });
    /// <summary>
    /// Set once by ShutdownAsync and read by Run. It is volatile so that requests handled on other
    /// threads see the write.
    /// </summary>
    private volatile bool _stopping;

    /// <summary>
    /// Only RunAsync creates an instance, after the JsonRpc connection exists, so _rpc is never
    /// null.
    /// </summary>
    private ODataLanguageServer(JsonRpc rpc, StreamWriter logWriter)
    {
        _rpc = rpc;
        _logWriter = logWriter;
    }

    /// <summary>
    /// True when the first two arguments are "ograph" and "serve-lsp", compared without case. Any
    /// further arguments are ignored.
    /// </summary>
    internal static bool IsServeCommand(string[] args) =>
        args.Length >= 2 &&
        string.Equals(args[0], "ograph", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(args[1], "serve-lsp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the connection over the process's standard streams and registers this server as the
    /// RPC target. It then waits until the connection completes and returns 0. Any exception from
    /// setup or from a faulted completion is logged, and 1 is returned.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args)
    {
        // Later relative paths resolve against the executable's folder, including the
        // Environment.CurrentDirectory fallbacks used by initialize, completion and hover.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        // AutoFlush makes each Log line reach the file immediately. Append keeps earlier sessions'
        // output.
        var logWriter = new StreamWriter(Path.Combine(AppContext.BaseDirectory, "serve-lsp.log"), append: true) { AutoFlush = true };
        try
        {
            using var stdin = Console.OpenStandardInput();
            using var stdout = Console.OpenStandardOutput();
            // Serializer options come from the source-generated JsonContext, so every request and
            // result type must be registered there to serialize.
            var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = JsonContext.Default.Options };
            var handler = new JsonRpcMessageHandler(stdout, stdin, formatter);
            using var rpc = new JsonRpc(handler);
            var server = new ODataLanguageServer(rpc, logWriter);
            // Exposes every method marked with JsonRpcMethod under its protocol name.
            rpc.AddLocalRpcTarget(server);
            rpc.StartListening();
            // Completes when the JSON-RPC connection ends. Until then, requests are dispatched to
            // this instance.
            await rpc.Completion;
            return 0;
        }
        catch (Exception ex)
        {
            await logWriter.WriteLineAsync(ex.ToString());
            await logWriter.FlushAsync();
            return 1;
        }
    }

    /// <summary>
    /// The workspace root comes from RootUri, else RootPath, else the current directory. The
    /// language index is loaded from the InitializationOptions path, with a relative path joined to
    /// the workspace root, or else from the root itself. The active connection is the one flagged
    /// Active, or the first one that NameMatches the requested Environment.
    /// </summary>
    [JsonRpcMethod("initialize")]
    public Task<InitializeResult> InitializeAsync(InitializeRequest request, CancellationToken cancellationToken)
    {
        Log("initialize start");
        // A non-blank RootUri that is not absolute throws UriFormatException from UriFromUri.
        _workspaceRoot = UriFromUri(request.RootUri);
        if (_workspaceRoot is null)
        {
            var path = request.RootPath ?? Environment.CurrentDirectory;
            // A relative RootPath is made absolute against the current directory, which RunAsync
            // set to the executable's folder.
            _workspaceRoot = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        }
        Log("initialize workspace " + _workspaceRoot.AbsoluteUri);

        Log("initialize load-languages");
        // An empty LanguageIndexPath counts as absent because of the Length > 0 pattern. For
        // example, "idx" with root folder W loads from W/idx.
        _languageIndex = request.InitializationOptions?.LanguageIndexPath is { Length: > 0 } languageIndexPath
            ? LanguageIndex.Load(Path.IsPathRooted(languageIndexPath)
                ? languageIndexPath
                : Path.Combine(_workspaceRoot.LocalPath, languageIndexPath))
            : LanguageIndex.Load(_workspaceRoot.LocalPath);
        Log("initialize load-connections");
        var native = new BraneNiaNativeCliInvoker();
        // As with the index path, an empty ConfigDir falls back to the parameterless
        // LoadConnections.
        _connections = request.InitializationOptions?.ConfigDir is { Length: > 0 } configDir
            ? native.LoadConnections(configDir)
            : native.LoadConnections();
        Log("initialize active-connection");
        // Either branch leaves _activeConnection null when no connection qualifies.
        _activeConnection = string.IsNullOrWhiteSpace(request.InitializationOptions?.Environment)
            ? _connections.FirstOrDefault(connection => connection.Active)
            : _connections.FirstOrDefault(connection =>
                NameMatches(connection.Name, request.InitializationOptions!.Environment!));
        Log("initialize active-connection-done");
        // The mode is derived from the requested Environment string as written.
        // SwitchEnvironmentAsync instead passes the matched connection's Name.
        _metadataMode = request.InitializationOptions?.Environment is { Length: > 0 } environment
            ? ODataService.ConnectionMode(environment)
            : PublicMetadataMode.Current;
        Log("initialize metadata-mode-done");

        return Task.FromResult(ServerCapabilities());
    }

    /// <summary>
    /// Idempotent: the lock ensures only the first call creates the lifetime and starts the drain
    /// handler. Later calls only log. The lifetime is linked to _shutdown, so cancelling _shutdown
    /// also cancels it.
    /// </summary>
    [JsonRpcMethod("initialized")]
    public Task InitializedAsync(CancellationToken cancellationToken)
    {
        lock (_diagnosticsSync)
        {
            if (_diagnosticsLifetime is not null)
            {
                Log("initialized ignored-already-active");
                return Task.CompletedTask;
            }
            _diagnosticsLifetime = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        }
        _diagnosticsDrainHandler.StartProcessing(_diagnosticsLifetime.Token);
        Log("initialized");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The order matters. _stopping is set first so Run rejects new requests. The lifetime is
    /// swapped out under the lock, so only one caller cancels and disposes it. The drain handler is
    /// awaited before disposal, and _shutdown is cancelled last. If `initialized` never ran, the
    /// drain handler is not awaited.
    /// </summary>
    [JsonRpcMethod("shutdown")]
    public async Task ShutdownAsync()
    {
        _stopping = true;
        Log("shutdown");
        CancellationTokenSource? lifetime;
        lock (_diagnosticsSync)
        {
            lifetime = _diagnosticsLifetime;
            _diagnosticsLifetime = null;
        }
        lifetime?.Cancel();
        if (lifetime is not null)
        {
            await _diagnosticsDrainHandler.CompleteAsync();
            lifetime.Dispose();
        }
        _shutdown.Cancel();
    }

    /// <summary>
    /// Cancels the root token, which also cancels a diagnostics lifetime still linked to it.
    /// _stopping is not set here, and the connection is not closed.
    /// </summary>
    [JsonRpcMethod("exit")]
    public Task ExitAsync()
    {
        _shutdown.Cancel();
        Log("exit");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The trace level is not stored; the notification is only logged.
    /// </summary>
    [JsonRpcMethod("$/setTrace")]
    public Task SetTraceAsync()
    {
        Log("trace");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves the requested value with NameMatches, so a connection's name or its Url both select
    /// it, and returns the matched Name. It then replaces the active connection and metadata mode
    /// and republishes diagnostics without awaiting. An unknown value, or a call before
    /// `initialize` loaded connections, throws ArgumentException.
    /// </summary>
    [JsonRpcMethod("odata/switchEnvironment")]
    public Task<string> SwitchEnvironmentAsync(EnvironmentSelection selection, CancellationToken cancellationToken)
    {
        Log("switchEnvironment " + selection.Value);
        var connection = _connections?.FirstOrDefault(connection =>
            NameMatches(connection.Name, selection.Value));
        if (connection is null)
        {
            throw new ArgumentException("Environment '" + selection.Value + "' was not found.");
        }

        _activeConnection = connection;
        _metadataMode = ODataService.ConnectionMode(connection.Name);
        _ = PublishCurrentDiagnosticsAsync(CancellationToken.None);
        return Task.FromResult(_activeConnection.Name);
    }

    /// <summary>
    /// Stores the full text sent by the client. Diagnostics are then republished for all open
    /// documents, not only this one.
    /// </summary>
    [JsonRpcMethod("textDocument/didOpen")]
    public Task DidOpen(OpenDocument request)
    {
        UpdateDocument(new ServerDocument(request.TextDocument.Uri, request.TextDocument.Version, request.TextDocument.Text));
        Log("open " + request.TextDocument.Uri);
        _ = PublishCurrentDiagnosticsAsync(CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the first content change is applied, which matches the full-sync mode (Change: 1) that
    /// ServerCapabilities advertises. In that mode Range is null and the text replaces the whole
    /// document. A URI never opened throws KeyNotFoundException from the indexer.
    /// </summary>
    [JsonRpcMethod("textDocument/didChange")]
    public Task DidChange(ChangeDocument request)
    {
        var current = _openDocuments[request.TextDocument.Uri];
        var text = ChangeText(current.Text, request.ContentChanges[0].Range, request.ContentChanges[0].Text);
        UpdateDocument(new ServerDocument(request.TextDocument.Uri, request.TextDocument.Version, text));
        Log("change " + request.TextDocument.Uri + " " + request.ContentChanges.Length);
        _ = PublishCurrentDiagnosticsAsync(CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// After removal, requests for this URI read the file from disk through Document. Diagnostics
    /// already published for it are not cleared.
    /// </summary>
    [JsonRpcMethod("textDocument/didClose")]
    public Task DidClose(DocumentRequest request)
    {
        _openDocuments.TryRemove(request.TextDocument.Uri, out _);
        Log("close " + request.TextDocument.Uri);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Formatting is accepted and logged, but no edits are returned.
    /// </summary>
    [JsonRpcMethod("textDocument/rangeFormatting")]
    public Task RangeFormatting(FormattingRequest request)
    {
        Log("formatting");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Run returns null once shutdown has begun or the diagnostics lifetime is cancelled. The
    /// position and the current connection list, workspace folder and metadata mode are passed
    /// through to IndexService.
    /// </summary>
    [JsonRpcMethod("textDocument/completion")]
    public Task<CompletionList?> CompletionAsync(CompletionRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(Run(() =>
        {
            var document = Document(request.TextDocument.Uri);
            Log("completion " + request.TextDocument.Uri);
            return IndexService.Complete(
                document.Text,
                request.Position.Line,
                request.Position.Character,
                _languageIndex,
                "",
                _connections ?? [],
                _workspaceRoot?.LocalPath ?? Environment.CurrentDirectory,
                null,
                _metadataMode);
        }));
    }

    /// <summary>
    /// Schema and relationship lookups reach the public schema catalog through the two callbacks,
    /// using the current metadata mode. A null markdown result yields a null hover.
    /// </summary>
    [JsonRpcMethod("textDocument/hover")]
    public Task<HoverResult?> HoverAsync(DocumentRequest request, Position position, CancellationToken cancellationToken)
    {
        return Task.FromResult(Run(() =>
        {
            var document = Document(request.TextDocument.Uri);
            Log("hover " + request.TextDocument.Uri);
            var markdown = SchemaService.HoverMarkdown(
                name => SchemaJson(name, null),
                name => RelationshipsJson(name),
                document.Text,
                position.Line,
                position.Character,
                false,
                _languageIndex,
                _connections ?? [],
                _workspaceRoot?.LocalPath ?? Environment.CurrentDirectory);
            // The markup kind "markdown" tells the client to render the text as Markdown.
            return markdown is null ? null : new HoverResult(new("markdown", markdown));
        }));
    }

    [JsonRpcMethod("textDocument/signatureHelp")]
    public Task<SignatureHelpResult?> SignatureHelpAsync(DocumentRequest request, Position position, CancellationToken cancellationToken)
    {
        return Task.FromResult(Run(() =>
        {
            var document = Document(request.TextDocument.Uri);
            return SignatureService.Help(document.Text, position.Line, position.Character, _languageIndex);
        }));
    }

    /// <summary>
    /// Unlike the Run-wrapped handlers, this one still answers after shutdown has begun.
    /// </summary>
    [JsonRpcMethod("textDocument/documentSymbol")]
    public Task<object[]> DocumentSymbolAsync(DocumentRequest request, CancellationToken cancellationToken)
    {
        var document = Document(request.TextDocument.Uri);
        Log("symbols " + request.TextDocument.Uri);
        return Task.FromResult(SymbolService.Document(document.Text, request.TextDocument.Uri));
    }

    /// <summary>
    /// Also not wrapped in Run; it computes folding ranges from the current text at any time.
    /// </summary>
    [JsonRpcMethod("textDocument/foldingRange")]
    public Task<FoldingRange[]> FoldingRangeAsync(DocumentRequest request, CancellationToken cancellationToken)
    {
        var document = Document(request.TextDocument.Uri);
        Log("foldingRange " + request.TextDocument.Uri);
        return Task.FromResult(FoldingService.Ranges(document.Text));
    }

    /// <summary>
    /// Returns an empty array unconditionally, even though ServerCapabilities advertises a code
    /// action provider.
    /// </summary>
    [JsonRpcMethod("textDocument/codeAction")]
    public Task<CodeAction[]?> CodeActionAsync(CodeActionRequest request, CancellationToken cancellationToken)
    {
        Log("codeAction " + request.TextDocument.Uri);
        return Task.FromResult<CodeAction[]?>([]);
    }

    [JsonRpcMethod("textDocument/prepareRename")]
    public Task<PrepareRenameResult?> PrepareRenameAsync(RenameRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(Run(() =>
        {
            var document = Document(request.TextDocument.Uri);
            Log("prepareRename " + request.TextDocument.Uri);
            return RenameService.PrepareRename(document.Text, request.Position.Line, request.Position.Character);
        }));
    }

    [JsonRpcMethod("textDocument/rename")]
    public Task<WorkspaceEdit?> RenameAsync(RenameRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(Run(() =>
        {
            var document = Document(request.TextDocument.Uri);
            Log("rename " + request.TextDocument.Uri);
            return RenameService.Rename(document.Text, request.Position.Line, request.Position.Character, request.NewName);
        }));
    }

    /// <summary>
    /// A null lifetime, before `initialized`, does not block requests because `null == true` is
    /// false. After shutdown, _stopping blocks them. When blocked, reference results become null.
    /// </summary>
    private T? Run<T>(Func<T> action)
    {
        if (_stopping || _diagnosticsLifetime?.IsCancellationRequested == true)
        {
            return default;
        }

        return action();
    }

    private string SchemaJson(string entitySetOrType, string? environment)
    {
        return _publicSchemaCatalog.TypeJson(entitySetOrType, environment, "", _metadataMode);
    }

    private string? RelationshipsJson(string entityLogicalName)
    {
        return _publicSchemaCatalog.RelationshipsJson(entityLogicalName, _metadataMode);
    }

    /// <summary>
    /// Open documents come from memory. Any other URI is read from disk at its local path and given
    /// version 0, which PublishDiagnosticsAsync compares against.
    /// </summary>
    private ServerDocument Document(string uri)
    {
        return _openDocuments.TryGetValue(uri, out var document)
            ? document
            : new ServerDocument(uri, 0, File.ReadAllText(UriFromUri(uri)?.LocalPath ?? uri));
    }

    /// <summary>
    /// Diagnostics are computed only when the requested version still matches the stored one. For
    /// example, if version 3 was captured and a change has since stored 4, an empty list tagged 3
    /// is returned. The second argument gathers package diagnostics. WaitAsync stops waiting on
    /// cancellation by throwing OperationCanceledException, but it does not stop the underlying
    /// tasks.
    /// </summary>
    private async Task<PublishDiagnosticsParams> PublishDiagnosticsAsync(string uri, int version, CancellationToken cancellationToken)
    {
        var document = Document(uri);
        if (version != document.Version)
        {
            Log("diagnostics ignored stale version " + uri + " " + version + " != " + document.Version);
            return new PublishDiagnosticsParams(uri, version, []);
        }
        Log("diagnostics " + uri + " version=" + version);
        return new PublishDiagnosticsParams(uri, version, await IndexService.DiagnosticsAsync(
            Document(uri).Text,
            _languageIndex,
            null,
            _connections ?? [],
            VisibleHostMetadataProvider),
            await Task.WhenAll(OdataPackage.DiagnosticsAsync(model => VisibleHostMetadataProvider(model, cancellationToken)))
                .WaitAsync(cancellationToken));
    }

    /// <summary>
    /// Snapshots the lifetime under the lock and returns when it is null or cancelled; for a null
    /// lifetime, `null != false` is true. Each open document's diagnostics are computed and sent as
    /// a publishDiagnostics notification, and all of them run concurrently under one linked token.
    /// </summary>
    private async Task PublishCurrentDiagnosticsAsync(CancellationToken cancellationToken)
    {
        CancellationTokenSource? lifetime;
        lock (_diagnosticsSync)
        {
            lifetime = _diagnosticsLifetime;
        }
        if (lifetime?.IsCancellationRequested != false)
        {
            return;
        }
        // The linked token fires on shutdown or on the caller's token. It is disposed when the
        // method ends, after all the notifications finish.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        await Task.WhenAll(_openDocuments.Values.Select(async document => await _rpc.NotifyWithParameterObjectAsync("textDocument/publishDiagnostics", await PublishDiagnosticsAsync(
            document.Uri,
            document.Version,
            linked.Token))));
    }

    /// <summary>
    /// Task.Yield returns control to the caller before any model changes or the client request. A
    /// model without a host session is left untouched. With an active connection, the model's
    /// environments are narrowed to that single name before the client is asked for metadata.
    /// </summary>
    private async Task VisibleHostMetadataProvider(OdataSemanticModel model, CancellationToken cancellationToken)
    {
        await Task.Yield();
        if (model.HostSession is null)
        {
            return;
        }

        if (_activeConnection is not null)
        {
            model.AvailableEnvironments = [_activeConnection.Name];
            model.SelectedEnvironment = _activeConnection.Name;
        }

        // Sends the client one positional argument holding the document URI, session id and
        // selection, then awaits the client's reply. The reply is discarded.
        await _rpc.InvokeWithCancellationAsync("odata/visibleHostMetadata", [new
        {
            document = new { uri = model.DocumentUri },
            sessionId = model.HostSession.Id
            ,selection = model.SelectedEnvironment?.Length is > 0 ? model.SelectedEnvironment : null
        }], cancellationToken);
    }

    private void Log(string message)
    {
        _logWriter.WriteLine(message);
    }

    /// <summary>
    /// Resolves the requested value to a connection by Name first, then by Url. If one is found,
    /// actual must equal that connection's Name; otherwise actual is compared with the requested
    /// value directly. For example, a request equal to connection A's Url matches the actual name
    /// "A" and no other.
    /// </summary>
    private bool NameMatches(string actual, string requested)
    {
        var connection = _connections?.FirstOrDefault(connection =>
            string.Equals(connection.Name, requested, StringComparison.OrdinalIgnoreCase))
            ?? _connections?.FirstOrDefault(connection =>
                    string.Equals(connection.Url, requested, StringComparison.OrdinalIgnoreCase));
        if (connection is not null)
        {
            return string.Equals(connection.Name, actual, StringComparison.OrdinalIgnoreCase);
        }

        return actual.Equals(requested, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank input gives null. A non-blank relative string throws UriFormatException because an
    /// absolute URI is required.
    /// </summary>
    private static Uri? UriFromUri(string? value) => string.IsNullOrWhiteSpace(value)
        ? null
        : new Uri(value, UriKind.Absolute);

    /// <summary>
    /// A null range means the text replaces the whole document. Otherwise both positions become
    /// character offsets and the text is spliced between them. For example, "ab\ncd" with range
    /// (1,1)-(1,2) and text "X" gives offsets 4 and 5 and the result "ab\ncX".
    /// </summary>
    private static string ChangeText(string current, PositionRange? range, string text)
    {
        if (range is null)
        {
            return text;
        }

        var lines = current.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        var startOffset = OffsetFor(lines, range.Start.Line, range.Start.Character);
        var endOffset = OffsetFor(lines, range.End.Line, range.End.Character);
        return current[..startOffset] + text + current[endOffset..];
    }

    private static int OffsetFor(string[] lines, int line, int character)
    {
        var offset = 0;
        for (var index = 0; index < Math.Min(line, lines.Length); index += 1)
        {
            offset += lines[index].Length + 1;
        }
        if (line < lines.Length)
        {
            offset += Math.Min(character, lines[line].Length);
        }
        return offset;
    }


    /// <summary>
    /// Change: 1 is full-document sync in the Language Server Protocol. Completion triggers on
    /// space, "." and "/", and signature help triggers on "(" and ",".
    /// </summary>
    private static InitializeResult ServerCapabilities() => new(
        ServerCapabilities: new(
            true,
            true,
            TextDocumentSync: new(
                OpenClose: true,
                Change: 1),
            CompletionProvider: new TriggerOptions([" ", ".", "/"]),
            HoverProvider: true,
            SignatureHelpProvider: new TriggerOptions(["(", ","]),
            RenameProvider: new RenameOptions(true),
            DocumentSymbolProvider: true,
            FoldingRangeProvider: true,
            CodeActionProvider: true,
            PublicSchemaRequests: false));

    internal sealed record OpenDocument(NotificationTextDocument TextDocument);
    internal sealed record ChangeDocument(NotificationTextDocument TextDocument, ContentChange[] ContentChanges);
    internal sealed record NotificationTextDocument(
        string Uri,
        int Version,
        string Text);
    /// <summary>
    /// A null Range marks a whole-text replacement in ChangeText.
    /// </summary>
    internal sealed record ContentChange(PositionRange? Range, string Text);
    /// <summary>
    /// The in-memory snapshot per URI. Version is compared in PublishDiagnosticsAsync to drop stale
    /// diagnostics.
    /// </summary>
    private sealed record ServerDocument(string Uri, int Version, string Text);
    internal sealed record VersionedDocument(string Uri, int Version);
    internal sealed record TextDocumentSync(bool OpenClose, int Change);
    internal sealed record TriggerOptions(string[] TriggerCharacters);
    internal sealed record DocumentRequest(VersionedDocument TextDocument);
    internal sealed record FormattingRequest(VersionedDocument TextDocument, FormattingOptions Options);
    internal sealed record CompletionRequest(VersionedDocument TextDocument, Position Position);
    internal sealed record CompletionList(CompletionItem[] Items, bool IsIncomplete = false);
    internal sealed record HoverResult(MarkupContent Contents);
    internal sealed record SignatureHelpResult(SignatureInformation[] Signatures, int ActiveSignature, int ActiveParameter);
    internal sealed record SymbolInformation(string Name, int Kind, LspLocation Location, string? ContainerName = null);
    internal sealed record DocumentSymbol(string Name, int Kind, PositionRange Range, PositionRange SelectionRange, DocumentSymbol[]? Children = null);
    internal sealed record FoldingRange(int StartLine, int EndLine, int? StartCharacter, int? EndCharacter, string? Kind = null);
    internal sealed record CodeActionRequest(VersionedDocument TextDocument, ProtocolRange Range, CodeActionContext Context);
    internal sealed record CodeAction(string Title, string Kind, bool IsPreferred, WorkspaceEdit? Edit);
    internal sealed record RenameRequest(VersionedDocument TextDocument, Position Position, string NewName);
    internal sealed record PrepareRenameResult(PositionRange Range, string Placeholder);
    internal sealed record WorkspaceEdit(Dictionary<string, TextEdit[]> Changes);
    internal readonly record struct TextEdit(Range Range, string NewText);
    internal sealed record DiagnosticsNotification(PublishDiagnosticsParams Diagnostics, DisplayDiagnostic[]? DisplayDiagnostics = null);
    internal sealed record EnvironmentSelection(string Value);
    internal sealed record MessageNotification(string Type, string Message);

    /// <summary>
    /// Property names are written in camelCase, so TextDocument appears as "textDocument". Reads
    /// match names without case, and null properties are omitted when writing.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(InitializeRequest))]
    [JsonSerializable(typeof(InitializeResult))]
    [JsonSerializable(typeof(RenameOptions))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(EnvironmentSelection))]
    [JsonSerializable(typeof(OpenDocument))]
    [JsonSerializable(typeof(ChangeDocument))]
    [JsonSerializable(typeof(DocumentRequest))]
    [JsonSerializable(typeof(FormattingRequest))]
    [JsonSerializable(typeof(CompletionRequest))]
    [JsonSerializable(typeof(CompletionList))]
    [JsonSerializable(typeof(CompletionItem[]))]
    [JsonSerializable(typeof(HoverResult))]
    [JsonSerializable(typeof(SignatureHelpResult))]
    [JsonSerializable(typeof(object[]))]
    [JsonSerializable(typeof(SymbolInformation))]
    [JsonSerializable(typeof(DocumentSymbol))]
    [JsonSerializable(typeof(FoldingRange[]))]
    [JsonSerializable(typeof(CodeActionRequest))]
    [JsonSerializable(typeof(CodeAction[]))]
    [JsonSerializable(typeof(RenameRequest))]
    [JsonSerializable(typeof(PrepareRenameResult))]
    [JsonSerializable(typeof(WorkspaceEdit))]
    [JsonSerializable(typeof(TextEdit[]))]
    [JsonSerializable(typeof(DiagnosticsNotification))]
    [JsonSerializable(typeof(MessageNotification))]
    [JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
    [JsonSerializable(typeof(RequestId))]
    internal sealed partial class ProtocolJson : JsonSerializerContext;
}
