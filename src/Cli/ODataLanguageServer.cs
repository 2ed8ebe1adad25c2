/*
 * Implements the LSP lifecycle, document synchronisation, formatting and completion for OData
 * request documents. On open and change, each document is reparsed into an OpenSnapshot keyed by
 * URI that records per-line request targets, POST action bodies and diagnostics. Schema,
 * alternate-key and choice data come from caches keyed by the selected environment. Each pending
 * load is watched once and, when it finishes, posted back to the dispatcher to refresh
 * diagnostics. Most handlers answer empty before initialize or after shutdown, and exit reports
 * whether shutdown came first.
 */
using System.Buffers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using BraneNia.Connections;
using BraneNia.OData;

namespace BraneNia.Cli;

/// <summary>
/// Serves OData notebook cells to an editor over JSON-RPC.
/// </summary>
internal sealed partial class ODataLanguageServer
{
    private readonly JsonRpc rpc;
    private readonly ODataMetadataCache<ODataEnvironment, DataverseODataSchema> metadata;
    private readonly ODataMetadataCache<ODataEnvironment, DataverseAlternateKeys>? alternateKeys;
    private readonly ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column), DataverseChoiceOptions>? choices;
    private readonly ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column), DataverseColumnDetails>? columnDetails;
    private readonly SynchronizationContext dispatcher;
    /// <summary>
    /// Open documents by URI, compared ordinally; cleared on shutdown and pruned on close.
    /// </summary>
    private readonly Dictionary<string, OpenSnapshot> documents = new(StringComparer.Ordinal);
    /// <summary>
    /// Its result is whether shutdown ran before exit; continuations run asynchronously so RunAsync
    /// does not resume inside the exit handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool initialized;
    private bool snippets;
    private bool completionEditRangeDefaults;
    private bool hierarchicalSymbols;
    private bool versionedWorkspaceEdits;
    private bool shutdown;
    private bool signInNoticeShown;
    private ODataEnvironment? environment;
    private DataverseODataSchema? schema;
    /// <summary>
    /// The pending schema and key loads currently being watched; a completion whose task no longer
    /// matches is treated as stale.
    /// </summary>
    private Task? observedLoad;
    private Task? observedKeyLoad;

    public ODataLanguageServer(
        JsonRpc rpc,
        ODataMetadataCache<ODataEnvironment, DataverseODataSchema> metadata,
        ODataMetadataCache<ODataEnvironment, DataverseAlternateKeys>? alternateKeys,
        ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column), DataverseChoiceOptions>? choices,
        ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column), DataverseColumnDetails>? columnDetails,
        SynchronizationContext dispatcher)
    {
        this.rpc = rpc;
        this.metadata = metadata;
        this.alternateKeys = alternateKeys;
        this.choices = choices;
        this.columnDetails = columnDetails;
        this.dispatcher = dispatcher;
    }

    [JsonRpcMethod("initialize", UseSingleObjectParameterDeserialization = true)]
    public InitializeResult Initialize(InitializeRequest? parameters = null)
    {
        // A second initialize is an InvalidRequest error, so the capability flags below are read
        // only from the first call.
        if (initialized)
        {
            throw new LocalRpcException("The language server is already initialized.") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
        }
        initialized = true;
        var documents = parameters?.Capabilities?.TextDocument;
        snippets = documents?.Completion?.CompletionItem?.SnippetSupport is true;
        completionEditRangeDefaults = documents?.Completion?.CompletionList?.ItemDefaults?.Contains("editRange") is true;
        hierarchicalSymbols = documents?.DocumentSymbol?.HierarchicalDocumentSymbolSupport is true;
        var prepareRename = documents?.Rename?.PrepareSupport is true;
        versionedWorkspaceEdits = parameters?.Capabilities?.Workspace?.WorkspaceEdit?.DocumentChanges is true;
        // Positional values in declaration order: UTF-16 positions, open/close with full sync,
        // formatting, rename (with prepare options only when the client supports them), hover,
        // signature-help triggers, quick fixes, folding, symbols, and completion trigger
        // characters.
        return new(
            new(
                "utf-16",
                new(true, 1),
                true,
                prepareRename ? new RenameOptions(true) : true,
                true,
                new(["(", ",", "="]),
                new(["quickfix"]),
                true,
                true,
                new(["?", "&", "$", "/", "=", ",", "(", ";", ".", "{", "[", "'", "\"", ":"])),
            new("BraneNia OData"));
    }

    [JsonRpcMethod("shutdown")]
    public object? Shutdown()
    {
        if (!initialized)
        {
            // -32002 is the LSP ServerNotInitialized code.
            throw new LocalRpcException("The language server is not initialized.") { ErrorCode = -32002 };
        }
        if (shutdown)
        {
            throw new LocalRpcException("The language server has already shut down.") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
        }
        shutdown = true;
        // Dropping the snapshots makes later document requests answer empty.
        documents.Clear();
        return null;
    }

    [JsonRpcMethod("exit")]
    public void Exit() => exit.TrySetResult(shutdown);

    [JsonRpcMethod("branenia/odata/setEnvironment", UseSingleObjectParameterDeserialization = true)]
    public Task SetEnvironment(EnvironmentSelection selection)
    {
        if (!initialized || shutdown) return Task.CompletedTask;

        // A blank name or URL clears the selection instead of loading anything.
        ODataEnvironment? selected = string.IsNullOrWhiteSpace(selection.Name) || string.IsNullOrWhiteSpace(selection.OrganizationUrl)
            ? null : new(selection.Name, EnvironmentProfile.ParseOrganizationUrl(selection.OrganizationUrl));
        bool environmentChanged = selected != environment;
        // Switching environment re-arms the sign-in notice and forgets watched loads, so their
        // completions fail the staleness check in ObserveAsync.
        if (environmentChanged)
        {
            environment = selected;
            signInNoticeShown = false;
            observedLoad = null;
            observedKeyLoad = null;
        }
        // A failed load is retried only when the same environment is selected again; with no
        // selection, the default snapshot has no value and no pending load.
        var state = selected is null
            ? default(ODataMetadataCache<ODataEnvironment, DataverseODataSchema>.Snapshot)
            : metadata.GetOrLoad(selected, retryFailure: !environmentChanged);
        ObserveLoad(state.Pending);
        // Passing environmentChanged forces a refresh even when the schema reference is unchanged,
        // such as null to null.
        return UpdateSchemaAsync(state.Value, environmentChanged);
    }

    [JsonRpcMethod("textDocument/didOpen", UseSingleObjectParameterDeserialization = true)]
    public Task DidOpen(OpenDocument notification)
    {
        TextDocumentItem document = notification.TextDocument;
        // An open for a URI that is already tracked is ignored.
        return initialized && !shutdown && !documents.ContainsKey(document.Uri)
            ? PublishDiagnosticsAsync(document.Uri, document.Version, document.Text)
            : Task.CompletedTask;
    }

    [JsonRpcMethod("textDocument/didChange", UseSingleObjectParameterDeserialization = true)]
    public Task DidChange(ChangeDocument notification)
    {
        VersionedDocument document = notification.TextDocument;
        // Changes whose version is not above the stored one are dropped, and the last change's
        // text is taken as the whole document.
        if (!initialized || shutdown || !documents.TryGetValue(document.Uri, out OpenSnapshot? current)
            || document.Version <= current.Version || notification.ContentChanges.Length == 0)
        {
            return Task.CompletedTask;
        }
        return PublishDiagnosticsAsync(
            document.Uri,
            document.Version,
            notification.ContentChanges[^1].Text);
    }

    [JsonRpcMethod("textDocument/didClose", UseSingleObjectParameterDeserialization = true)]
    public Task DidClose(DocumentRequest notification)
    {
        string uri = notification.TextDocument.Uri;
        // Publishing an empty list clears the client's diagnostics for the closed document;
        // closing an untracked URI does nothing.
        return documents.Remove(uri)
            ? rpc.NotifyWithParameterObjectAsync("textDocument/publishDiagnostics",
                new DiagnosticsNotification(uri, [], null))
            : Task.CompletedTask;
    }

    [JsonRpcMethod("textDocument/formatting", UseSingleObjectParameterDeserialization = true)]
    public TextEdit[] FormatDocument(FormattingRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!initialized || shutdown || !documents.TryGetValue(request.TextDocument.Uri, out OpenSnapshot? document))
        {
            return [];
        }
        // Tab size is clamped to 1..16, so 0 becomes 1 and 40 becomes 16.
        int size = Math.Clamp(request.Options.TabSize, 1, 16);
        string indentation = request.Options.InsertSpaces ? new(' ', size) : "\t";
        // The first line break picks the output newline: CR LF, a lone CR, or LF when the text has
        // no break.
        int newlineIndex = document.Text.IndexOfAny(['\r', '\n']);
        string newline = newlineIndex >= 0 && document.Text[newlineIndex] == '\r'
            ? newlineIndex + 1 < document.Text.Length && document.Text[newlineIndex + 1] == '\n' ? "\r\n" : "\r"
            : "\n";
        // Split lines have every break normalised, so the original text below is rebuilt with the
        // detected newline to compare like with like.
        string[] lines = DocumentLines(document.Text);
        var edits = new List<TextEdit>();
        // Targets hold one entry for each line of a multi-line request.
        foreach ((int line, RequestTarget target) in document.Targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ODataTargetPart part = target.Parts[0];
            // Only a request's first line is handled, so each request is formatted once. The
            // request must be a GET with no syntax or validation errors, and nothing but
            // whitespace may follow the URL on that line.
            if (line != part.Line || target.Method != "GET"
                || target.Source.Validation is not null
                || target.Source.Syntax.Errors.Count > 0
                || !lines[line].AsSpan(part.Column + part.Length).Trim().IsEmpty)
            {
                continue;
            }
            ODataTargetPart lastPart = target.Parts[^1];
            // The margin is the request line's leading whitespace, such as four spaces before the
            // URL.
            string margin = lines[line][..^lines[line].TrimStart().Length];
            string? formatted = ODataQueryFormatter.Format(
                target.Text,
                target.Source.Syntax,
                margin,
                indentation,
                size,
                newline,
                part.Column);
            if (formatted is null)
            {
                continue;
            }
            // The replaced text runs from the first part's start to the last part's end; a
            // one-line part at column 4 with Length 20 covers characters 4 to 24.
            string original = part.Line == lastPart.Line
                ? lines[line][part.Column..(part.Column + part.Length)]
                : lines[line][part.Column..]
                    + newline
                    + string.Concat(lines[(line + 1)..lastPart.Line].Select(part => part + newline))
                    + lines[lastPart.Line][..(lastPart.Column + lastPart.Length)];
            // Only formatted text that differs yields an edit.
            if (formatted != original)
            {
                edits.Add(new TextEdit(
                    new(new(part.Line, part.Column), new(lastPart.Line, lastPart.Column + lastPart.Length)),
                    formatted));
            }
        }
        return [.. edits];
    }

    [JsonRpcMethod("textDocument/completion", UseSingleObjectParameterDeserialization = true)]
    public async Task<object> Complete(CompletionRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!initialized || shutdown || !documents.TryGetValue(request.TextDocument.Uri, out OpenSnapshot? document))
        {
            return Array.Empty<CompletionItem>();
        }
        // A line without a request target may lie inside a POST action body.
        if (!document.Targets.TryGetValue(request.Position.Line, out RequestTarget? target))
        {
            return await CompleteActionBodyAsync(document, request.Position);
        }
        ODataTargetPart part = target.Part;
        int relative = request.Position.Character - part.Column;
        // The caret may sit after the URL within its trailing whitespace. Anywhere else, an empty
        // incomplete list makes the client ask again as typing continues.
        if (relative < 0 || relative > part.Length + part.TrailingWhitespace)
        {
            return new CompletionList(true, []);
        }
        int offset = part.Offset + relative;
        string query = target.Text;
        ODataUrlSyntax syntax = target.Source.Syntax;
        // In trailing whitespace, that many spaces are inserted into the URL text, which is
        // reparsed, and the part is widened to reach the caret. Example: Length 10, trailing 3 and
        // the caret at relative 12 insert 2 spaces and give a part of length 12.
        if (relative > part.Length)
        {
            query = query.Insert(part.Offset + part.Length, new(' ', relative - part.Length));
            syntax = ODataUrlSyntax.Parse(query);
            part = new(part.Line, part.Column, part.Offset, relative, 0);
        }
        // Syntactic completions need no environment or schema and win when any exist. Kind 14 is
        // Keyword in LSP, and part.Column - part.Offset turns URL offsets into columns.
        QueryCompletion[] completions = ODataQueryCompletion.GetItems(query, offset, syntax);
        if (completions.Length > 0)
        {
            return new CompletionList(true, ToWireItems(
                completions,
                14,
                request.Position.Line,
                part.Column - part.Offset,
                part,
                false));
        }
        ODataEnvironment? selected = environment;
        if (selected is null)
        {
            return new CompletionList(true, []);
        }
        ODataCompletionContext? resolved = ODataSemanticCompletion.FindContext(
            syntax,
            query,
            offset,
            selected.OrganizationUrl,
            target.Method);
        // Without a semantic context there is nothing to offer, and a bare array tells the client
        // the answer is complete.
        if (resolved is not ODataCompletionContext context)
        {
            return Array.Empty<CompletionItem>();
        }
        var state = await GetCompletionMetadataAsync(selected);
        string? entitySet = context.EntitySet;
        // Alternate keys are fetched only when the caret is in a key of an entity set that has a
        // key shape in the loaded schema.
        ODataMetadataCache<ODataEnvironment, DataverseAlternateKeys>.Snapshot keyState = context.Key is not null
            && entitySet is not null
            && state.Value?.GetKeyShape(entitySet) is not null
                ? GetAlternateKeys(selected) : default;
        bool emptyFilter = context.Filter is ODataFilterCompletion starter && starter.Value.Slice(query).Trim().IsEmpty;
        // With no schema yet, an empty $filter still gets starter functions. When a choice cache
        // exists, filter items can read option sets from it without retrying failed loads.
        QueryCompletion[] semanticCompletions =
            state.Value is not DataverseODataSchema available
                ? emptyFilter
                    ? ODataFilterCompletion.GetStarterFunctions(offset)
                    : Array.Empty<QueryCompletion>()
                : choices is null || context.Filter is not ODataFilterCompletion filter
                    ? context.GetItems(available, query, offset, keyState.Value, target.Method)
                    : filter.GetItems(
                        available,
                        query,
                        offset,
                        column => choices.GetOrLoad((selected, column), retryFailure: false).Value,
                        null);
        // Kind 18 (Reference in LSP) is used for $expand items.
        CompletionItem[] items = ToWireItems(
            semanticCompletions,
            context.Expand
                ? 18
                : context.EntitySet is null && context.Filter is null && context.OrderBy is null
                    ? CompletionItemKind.Class
                    : CompletionItemKind.Property,
            request.Position.Line,
            part.Column - part.Offset,
            part,
            true);
        // The list is marked incomplete while data loads, when nothing matched, or when the result
        // reached ODataCompletionContext.Limit, so the client asks again as the user types.
        bool incomplete = state.Loading
            || keyState.Loading
            || context.EntitySet is null
            || semanticCompletions.Length == 0
            || semanticCompletions.Length == ODataCompletionContext.Limit;
        // The is-pattern binds before &&, so either context shape qualifies only with an empty
        // replacement at the caret. In that case an edit-range default at the caret is sent if the
        // client accepts editRange defaults.
        bool emptyReplacement = context is { EntitySet: not null, Key: null, Operation: null, Filter: null } or { OrderBy: not null }
            && context.Replacement == new UrlSpan(offset, offset);
        return (emptyFilter || emptyReplacement) && completionEditRangeDefaults
            ? new CompletionList(incomplete, items,
                new CompletionDefaults(new(request.Position, request.Position)))
            : new CompletionList(incomplete, items);
    }

    /// <summary>
    /// Completes the body text of an open action request, which
    /// <see cref="Complete"/> hands over for lines without a request target.
    /// </summary>
    private async Task<object> CompleteActionBodyAsync(OpenSnapshot document, Position position)
    {
        // Only the first body containing the position is tried; any failure breaks out to an empty
        // answer.
        foreach (ActionBody actionBody in document.Bodies)
        {
            if (actionBody.TryLocate(position, out int documentStart, out int offset))
            {
                ODataEnvironment? selected = environment;
                if (selected is null)
                {
                    break;
                }
                // Edits are placed on the caret's line, so replacements that start before that
                // line's offset or cross a line break are refused.
                if (ODataActionBodyCompletion.Find(actionBody.Text, offset) is not ODataActionBodyCompletion context
                    || context.Replacement.Start < documentStart
                    || context.Replacement.Slice(actionBody.Text).Contains('\n')
                    || !ODataServiceRoot.TryLocate(
                        actionBody.Source.Syntax,
                        actionBody.Source.Text,
                        selected.OrganizationUrl,
                        out int stepIndex,
                        out int stepOffset))
                {
                    break;
                }
                var state = await GetCompletionMetadataAsync(selected);
                QueryCompletion[] completions = state.Value is DataverseODataSchema available
                    ? context.GetItems(available, actionBody.Source.Syntax, actionBody.Source.Text, stepIndex)
                    : [];
                // Kind 10 is Property in LSP; a column of -documentStart turns body offsets into
                // columns on the caret's line.
                return new CompletionList(true, ToWireItems(
                    completions,
                    10,
                    position.Line,
                    -documentStart,
                    allowCommitCharacters: true));
            }
        }
        return Array.Empty<CompletionItem>();
    }

    private async ValueTask<ODataMetadataCache<ODataEnvironment, DataverseODataSchema>.Snapshot> GetCompletionMetadataAsync(ODataEnvironment selected)
    {
        var state = metadata.GetOrLoad(selected);
        ObserveLoad(state.Pending);
        // The sign-in warning (message type 2) is shown once per environment selection and
        // re-armed after a schema loads.
        if (state.SignInRequired && !signInNoticeShown)
        {
            signInNoticeShown = true;
            await rpc.NotifyWithParameterObjectAsync("window/showMessage",
                new MessageNotification(2,
                    "Sign in to the selected BraneNia environment to enable Dataverse completions."));
        }
        else if (state.Value is not null)
        {
            signInNoticeShown = false;
        }

        return state;
    }

    private CompletionItem[] ToWireItems(
        QueryCompletion[] items,
        int kind,
        int line,
        int column,
        ODataTargetPart? part = null,
        bool allowCommitCharacters = true)
    {
        // When a part is given, items whose replacement falls outside it are dropped.
        return items
            .Where(item => part is not { } target
                || item.Replacement.Start >= target.Offset
                    && item.Replacement.End <= target.Offset + target.Length)
            .Select(item =>
            {
                string? snippet = snippets ? item.SnippetText : null;
                // A function item (kind 3) ending in "(" gets a snippet that closes the
                // parenthesis and puts the caret ($0) inside it.
                if (snippets && snippet is null && item.Kind == 3 && item.NewText.EndsWith('('))
                {
                    snippet = item.NewText + "$0)";
                }
                // Insert-text format 2 is snippet and 1 is plain text; an empty commit-character
                // array is sent when commit characters are not allowed.
                return new CompletionItem(
                    item.Name,
                    item.Detail,
                    item.Kind ?? kind,
                    snippet is not null ? 2 : 1,
                    item.FilterText ?? item.Name,
                    allowCommitCharacters && item.AllowCommitCharacters ? null : Array.Empty<string>(),
                    item.Symbol is { } symbol ? new CompletionData(symbol) : null,
                    new TextEdit(new(
                            new(line, column + item.Replacement.Start),
                            new(line, column + item.Replacement.End)),
                        snippet ?? item.NewText));
            })
            .ToArray();
    }

    /// <summary>
    /// Rebuilds a URI's snapshot from scratch. Parse errors become diagnostics, and each request
    /// URL is rewritten (given the previous snapshot's text), parsed and validated. Every line of a
    /// request gets a target that shares the same parts and source. Semantic diagnostics are bound
    /// before the snapshot is stored, then everything is sent.
    /// </summary>
    private Task PublishDiagnosticsAsync(string uri, int version, string text)
    {
        var diagnostics = new List<Diagnostic>();
        var targets = new Dictionary<int, RequestTarget>();
        documents.TryGetValue(uri, out OpenSnapshot? previous);
        var document = ODataDocument.Parse(
            text,
            null,
            null,
            null,
            null,
            null,
            (line, start, length, message) => diagnostics.Add(
                new(new(new(line, start), new(line, start + length)), $"BraneNia ({message})", 1)),
            (line, method, query, parts) =>
            {
                string url = string.Join("",
                    ODataQueryRewriter.RewriteRaw(query, new(), previous?.Text, parts));
                ODataUrlSyntax syntax = ODataUrlSyntax.Parse(url);
                RequestSource source = new(url, syntax, ODataUrlValidation.FindError(url, syntax));
                foreach (ODataTargetPart part in parts) targets[part.Line] = new(part, parts, method, source);
                // Appending default when there is no validation error, then filtering out null
                // messages, keeps one loop for both error sources; spans are mapped through the
                // first line's target.
                foreach (ODataUrlError error in syntax.Errors.Append(source.Validation ?? default).Where(error => error.Message is not null))
                    diagnostics.Add(new(targets[parts[0].Line].Map(error.Span), $"BraneNia ({error.Message})", 1));
            });
        var bodies = new List<ActionBody>();
        foreach (ODataRequest request in document.Requests)
        {
            // Action bodies are kept only for POST requests (any case) that have a body and a
            // target on the request line.
            if (request.BodyStartLine is int bodyLine
                && request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
                && targets.TryGetValue(request.Line, out RequestTarget? target))
            {
                bodies.Add(new(bodyLine, request.EndLine, request.Body, target.Source,
                    request.Line, target.Part.Column));
            }
        }
        RequestSection[] sections = document.Requests.Select(request => new RequestSection(request.Name, request.Method, request.StartLine, request.Line, request.EndLine)).ToArray();
        OpenSnapshot result = new(version, text, targets, [.. diagnostics], [.. bodies], sections);
        result.SemanticDiagnostics = BindDiagnostics(result);
        documents[uri] = result;
        return SendDiagnosticsAsync(uri, result);
    }

    private ODataMetadataCache<ODataEnvironment, DataverseAlternateKeys>.Snapshot GetAlternateKeys(ODataEnvironment selected)
    {
        // Without a key cache, the default snapshot has no value and nothing pending.
        var state = alternateKeys?.GetOrLoad(selected) ?? default;
        ObserveLoad(state.Pending, true);
        return state;
    }

    private void ObserveLoad(Task? pending, bool keys = false)
    {
        // Each pending task is watched once per kind, so repeated requests during one load start a
        // single watcher.
        if (pending is null || pending == (keys ? observedKeyLoad : observedLoad)) return;
        if (keys) observedKeyLoad = pending;
        else observedLoad = pending;
        _ = ObserveAsync(pending, keys);
    }

    /// <summary>
    /// Null when no environment is selected or no choice cache exists.
    /// </summary>
    private DataverseChoiceOptions GetChoiceOptions(DataverseChoiceColumn column) =>
        environment is { } selected ? choices?.GetOrLoad((selected, column)).Value : null;

    private async Task ObserveAsync(Task pending, bool keys)
    {
        try
        {
            // Awaited off the dispatcher; a failed or cancelled load is dropped silently.
            await pending.ConfigureAwait(false);
        }
        catch when (pending.IsFaulted || pending.IsCanceled)
        {
            return;
        }
        // The follow-up runs on the dispatcher so it does not overlap handlers. It is skipped
        // after shutdown, once a newer load has replaced this one, with no environment, or when
        // the connection has ended.
        dispatcher.Post(async _ =>
        {
            if (shutdown || pending != (keys ? observedKeyLoad : observedLoad)
                || environment is not { } selected || rpc.Completion.IsCompleted)
            {
                return;
            }
            try
            {
                if (keys)
                {
                    observedKeyLoad = null;
                    await RefreshDiagnosticsAsync();
                }
                else
                {
                    observedLoad = null;
                    // The finished value is read back from the cache rather than from the task.
                    var loaded = metadata.GetOrLoad(selected);
                    await UpdateSchemaAsync(loaded.Value);
                }
            }
            catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException)
            {
                // The notebook shut down before the completed metadata load was observed.
            }
        }, null);
    }

    private Task UpdateSchemaAsync(DataverseODataSchema? available, bool environmentChanged = false)
    {
        // The same schema instance with an unchanged environment means diagnostics are already
        // current.
        if (!environmentChanged && ReferenceEquals(schema, available))
        {
            return Task.CompletedTask;
        }
        schema = available;
        return RefreshDiagnosticsAsync();
    }
}
