/*
 * Tests the OData language server in-process. LspClient runs ODataLanguageServer.RunAsync on one
 * end of an in-memory duplex stream and a StreamJsonRpc client on the other, and gives the server
 * loaders that read a CSDL file from the Data folder and fixed JSON for alternate keys, choice
 * options and column details. Published diagnostics go into a channel that DiagnosticsAsync reads
 * in arrival order, and the first showMessage notification is kept in Shown. StartAsync sends
 * initialize and, when an environment is wanted, sends setEnvironment and waits on a probe
 * document until the schema has loaded. Because metadata loads asynchronously, answers that depend
 * on it are re-requested through Until.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BraneNia.Cli;
using BraneNia.Connections;
using Nerdbank.Streams;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace BraneNia.Tests;

/// <summary>
/// The OData language server through RunAsync, started as CliComposition starts it, with loaders that read a CSDL test file
/// and metadata JSON through the program's own readers, driven by an LSP client (StreamJsonRpc).
/// </summary>
public sealed class ODataLanguageServerTests
{
    /// <summary>
    /// Character positions in the tests are counted from this prefix; for example, Root.Length + 6
    /// after "GET " is the position just after "ac".
    /// </summary>
    private const string Root = "/api/data/v9.2/";

    [Fact]
    public async Task InitializeAnswersTheServerCapabilities()
    {
        await using var lsp = new LspClient();
        var result = await lsp.RequestAsync("initialize", new
        {
            capabilities = new { textDocument = new { rename = new { prepareSupport = true } } },
        });
        Assert.Equal("BraneNia OData", (string?)result!["serverInfo"]!["name"]);
        Assert.True((bool)result["capabilities"]!["renameProvider"]!["prepareProvider"]!);
        // A change kind of 1 is LSP full-document sync, which is why every didChange in these
        // tests sends the whole text.
        Assert.Equal(1, (int)result["capabilities"]!["textDocumentSync"]!["change"]!);
        // A second initialize on the same connection is rejected.
        Assert.Equal(JsonRpcErrorCode.InvalidRequest, await lsp.ErrorAsync("initialize", new { capabilities = new { } }));
    }

    [Fact]
    public async Task DidOpenPublishesParserAndSchemaErrors()
    {
        await using var lsp = await LspClient.StartAsync(environment: true);
        // Four requests each carry one error. The parser error is listed first, even though it
        // belongs to the last request.
        var messages = await lsp.OpenAsync(
            $"GET {Root}acounts\n###\nGET {Root}accounts?$select=nmae\n###\nGET {Root}accounts(accountnumber='1',accountnumber='2')\n"
            + $"###\nGET {Root}accounts?$expand=primarycontactid($select=fullname\n",
            diagnostics => diagnostics.Count == 4);
        Assert.Equal(
            [
                "BraneNia (Missing closing parenthesis in the OData URL.)",
                "Unknown entity set, singleton, or operation import.",
                "Unknown property, navigation property, or bound operation.",
                "Key column 'accountnumber' is specified more than once.",
            ],
            messages);
    }

    [Fact]
    public async Task DidChangeRepublishesAndDidCloseClears()
    {
        await using var lsp = await LspClient.StartAsync(environment: true);
        // The document is opened with a misspelled column and then changed to the correct one, so
        // the republished list must be empty.
        await lsp.OpenAsync($"GET {Root}accounts?$select=nmae", diagnostics => diagnostics.Count == 1);
        await lsp.NotifyAsync("textDocument/didChange", new
        {
            textDocument = new { uri = LspClient.Uri, version = 2 },
            contentChanges = new[] { new { text = $"GET {Root}accounts?$select=name" } },
        });
        var changed = await lsp.DiagnosticsAsync();
        // The republished diagnostics carry the version sent in didChange.
        Assert.Equal(2, (int)changed["version"]!);
        Assert.Empty(changed["diagnostics"]!.AsArray());
        await lsp.NotifyAsync("textDocument/didClose", new { textDocument = new { uri = LspClient.Uri } });
        var closed = await lsp.DiagnosticsAsync();
        Assert.Empty(closed["diagnostics"]!.AsArray());
        // didClose publishes an empty list with no version, which clears the editor's markers.
        Assert.Null(closed["version"]);
    }

    [Fact]
    public async Task CompletionOffersSchemaItemsChoiceValuesAndOptionNames()
    {
        await using var lsp = await LspClient.StartAsync(environment: true);
        const string text = $"GET {Root}ac\n###\nGET {Root}accounts?$select=\n###\nGET {Root}accounts?$filter=industrycode eq \n"
            + $"###\nGET {Root}accounts(\n###\nGET {Root}accounts?$fi";
        await lsp.OpenAsync(text, _ => true);
        Assert.Contains("accounts", await lsp.CompleteAsync(text, 0, Root.Length + 6, "accounts"));
        Assert.Contains("name", await lsp.CompleteAsync(text, 2, text.Split('\n')[2].Length, "name"));
        // After "industrycode eq ", completion offers the labels from the choice loader.
        Assert.Contains("Accounting", await lsp.CompleteAsync(text, 4, text.Split('\n')[4].Length, "Accounting"));
        // After "accounts(", completion offers the alternate key column from the key loader.
        Assert.Contains("accountnumber", await lsp.CompleteAsync(text, 6, text.Split('\n')[6].Length, "accountnumber"));
        Assert.Contains("$filter", await lsp.CompleteAsync(text, 8, text.Split('\n')[8].Length));
        Assert.Contains("revenue", await lsp.CompleteAsync($"GET {Root}accounts?$filter=re", 0, Root.Length + 21, "revenue"));
    }

    [Fact]
    public async Task HoverDescribesAColumnAndAChoiceValue()
    {
        await using var lsp = await LspClient.StartAsync(environment: true);
        var text = $"GET {Root}accounts?$filter=industrycode eq 1";
        await lsp.OpenAsync(text, diagnostics => true);
        // The cursor sits two characters into "industrycode".
        var column = await lsp.RequestAsync("textDocument/hover", lsp.At(0, text.IndexOf("industry") + 2));
        Assert.Contains("Industry (industrycode)", (string?)column!["contents"]!["value"]);
        // The RequiredLevel value ApplicationRequired appears as "Business required".
        Assert.Contains("Business required", (string?)column["contents"]!["value"]);
        // The choice label may need the choice loader to finish first, so hover is asked again
        // until it returns something. The position text.Length - 1 is on the final "1".
        var choice = await Until(() => lsp.RequestAsync("textDocument/hover", lsp.At(0, text.Length - 1)), hover => hover is not null);
        Assert.Equal("Accounting (1)", (string?)choice!["contents"]!["value"]);
    }

    [Fact]
    public async Task SignatureHelpShowsTheFunctionParameters()
    {
        await using var lsp = await LspClient.StartAsync(environment: true);
        var text = $"GET {Root}GetTimeZoneCodeByLocalizedName(LocalizedStandardName='x',LocaleId=1)";
        await lsp.OpenAsync(text, _ => true);
        var help = await lsp.RequestAsync("textDocument/signatureHelp", lsp.At(0, text.IndexOf("LocaleId") + 2));
        Assert.Equal("GetTimeZoneCodeByLocalizedName(LocalizedStandardName: Edm.String, LocaleId: Edm.Int32)",
            (string?)help!["signatures"]![0]!["label"]);
        // activeParameter is zero-based, so 1 means LocaleId, where the cursor sits.
        Assert.Equal(1, (int)help["activeParameter"]!);
    }

    [Fact]
    public async Task DocumentSymbolListsOneSymbolPerRequest()
    {
        await using var lsp = await LspClient.StartAsync();
        await lsp.OpenAsync($"### List accounts\nGET {Root}accounts\n\n###\nPOST {Root}SendGreeting\n", _ => true);
        var symbols = await lsp.RequestAsync("textDocument/documentSymbol", new { textDocument = new { uri = LspClient.Uri } });
        // A request with a ### title takes that title as its symbol name; an untitled one takes
        // its method and target.
        Assert.Equal(["List accounts", $"POST {Root}SendGreeting"], symbols!.AsArray().Select(symbol => (string?)symbol!["name"]));
    }

    [Fact]
    public async Task FoldingRangeCoversAMultiLineExpand()
    {
        await using var lsp = await LspClient.StartAsync();
        await lsp.OpenAsync("GET /accounts\n    ?$expand=primarycontactid(\n        $select=fullname\n    )\n", _ => true);
        var folds = await lsp.RequestAsync("textDocument/foldingRange", new { textDocument = new { uri = LspClient.Uri } });
        Assert.Equal(1, (int)folds![0]!["startLine"]!);
        // The fold runs from the "$expand=...(" line to the inner line, leaving the closing ")"
        // line visible.
        Assert.Equal(2, (int)folds[0]!["endLine"]!);
    }

    [Fact]
    public async Task CodeActionClosesAGroupAndCorrectsAName()
    {
        await using var lsp = await LspClient.StartAsync(environment: true);
        var text = $"GET {Root}accounts?$expand=primarycontactid($select=fullname\n###\nGET {Root}accounts?$select=nme";
        await lsp.OpenAsync(text, diagnostics => diagnostics.Count == 2);
        Assert.Equal(")", (string?)(await lsp.CodeActionAsync("Close the OData group", 0, text.IndexOf('(')))["newText"]);
        // The position is inside "nme", one character before the end of the line.
        Assert.Equal("name", (string?)(await lsp.CodeActionAsync("Change to 'name'", 2, text.Split('\n')[2].Length - 1))["newText"]);
    }

    [Fact]
    public async Task RenameChangesAVariableAndARequestName()
    {
        await using var lsp = await LspClient.StartAsync();
        const string text = "@top = 5\n# @name accounts\nGET /accounts?$top={{top}}\n###\nGET /contacts?x={{accounts.response.body.$.value[0].name}}\n";
        await lsp.OpenAsync(text, _ => true);
        // The cursor is on "top" in the "@top = 5" declaration.
        var prepared = await lsp.RequestAsync("textDocument/prepareRename", lsp.At(0, 2));
        Assert.Equal("top", (string?)prepared!["placeholder"]);
        var variable = await lsp.RequestAsync("textDocument/rename", new
        {
            textDocument = new { uri = LspClient.Uri }, position = new { line = 0, character = 2 }, newName = "limit",
        });
        // Two edits: the declaration and the {{top}} reference.
        Assert.Equal(2, variable!["changes"]![LspClient.Uri]!.AsArray().Count);
        var request = await lsp.RequestAsync("textDocument/rename", new
        {
            textDocument = new { uri = LspClient.Uri }, position = new { line = 4, character = 20 }, newName = "rows",
        });
        Assert.Equal([1, 4], request!["changes"]![LspClient.Uri]!.AsArray().Select(edit => (int)edit!["range"]!["start"]!["line"]!));
        // "1x" starts with a digit, so the new name is refused with InvalidParams.
        Assert.Equal(JsonRpcErrorCode.InvalidParams, await lsp.ErrorAsync("textDocument/rename", new
        {
            textDocument = new { uri = LspClient.Uri }, position = new { line = 0, character = 2 }, newName = "1x",
        }));
    }

    [Fact]
    public async Task FormattingBreaksALongGetTarget()
    {
        await using var lsp = await LspClient.StartAsync();
        // {{top}} is replaced with 5 so the target holds a literal value.
        await lsp.OpenAsync("GET " + ODataSample.LongTarget.Replace("{{top}}", "5"), _ => true);
        var edits = await lsp.RequestAsync("textDocument/formatting", new
        {
            textDocument = new { uri = LspClient.Uri }, options = new { tabSize = 4, insertSpaces = true },
        });
        // tabSize 4 with insertSpaces gives a four-space indent before each query option.
        Assert.StartsWith("/api/data/v9.2/accounts\n    ?$select=name,", (string?)edits![0]!["newText"]);
    }

    [Fact]
    public async Task ExplorerDropOfATableExpandsItsRelationship()
    {
        await using var lsp = await LspClient.StartAsync(environment: true);
        var target = $"{Root}accounts?$select=name";
        await lsp.OpenAsync("GET " + target, diagnostics => true);
        var edits = await lsp.RequestAsync("branenia/odata/explorerDrop", new
        {
            target, offset = target.Length, entitySet = "contacts", organizationUrl = LspClient.Organization,
        });
        Assert.Equal(["&$expand=contact_customer_accounts", "&$expand=primarycontactid"],
            edits!.AsArray().Select(edit => (string?)edit!["text"]));
    }

    [Fact]
    public async Task ShutdownAndExitEndTheServer()
    {
        var lsp = await LspClient.StartAsync();
        // shutdown answers with a null result.
        Assert.Null(await lsp.RequestAsync("shutdown", null));
        await lsp.NotifyAsync("exit", null);
        await lsp.Server.WaitAsync(TimeSpan.FromSeconds(10));

        await using var early = await LspClient.StartAsync();
        await early.NotifyAsync("exit", null);
        // An exit sent without a prior shutdown makes the server task fail with
        // ConnectionException.
        await Assert.ThrowsAsync<ConnectionException>(() => early.Server.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task WithoutAnEnvironmentSyntaxFeaturesStillAnswer()
    {
        await using var lsp = await LspClient.StartAsync();
        var text = $"GET {Root}accounts?$expand=primarycontactid($select=fullname";
        // Without an environment, only parser diagnostics are published, and no schema errors
        // appear.
        Assert.Equal(["BraneNia (Missing closing parenthesis in the OData URL.)"], await lsp.OpenAsync(text, _ => true));
        Assert.Contains("$filter", await lsp.CompleteAsync($"GET {Root}accounts?$f", 0, Root.Length + 15));
        // With no schema loaded, there are no entity set names to complete.
        Assert.Empty(await lsp.CompleteAsync($"GET {Root}ac", 0, Root.Length + 6));
    }

    [Fact]
    public async Task ALoaderThatNeedsSignInShowsTheSignInNotice()
    {
        await using var lsp = await LspClient.StartAsync(environment: true, signInRequired: true);
        // The schema loader throws SignInRequiredException, so StartAsync skipped the probe and
        // the load fails on first use.
        await lsp.OpenAsync($"GET {Root}accounts?$select=", _ => true);
        // The notice comes with the first completion after the failed load has finished.
        var notice = await Until(async () =>
        {
            await lsp.CompleteAsync($"GET {Root}accounts?$select=", 0, Root.Length + 21);
            return lsp.Shown;
        }, message => message is not null);
        Assert.StartsWith("Sign in to the selected BraneNia environment", (string?)notice!["message"]);
    }

    [Fact]
    public async Task ACanceledSchemaLoadCountsAsAFailedOne()
    {
        // The loader always returns an already-canceled task.
        var cache = new ODataMetadataCache<string, string>((_, token) => Task.FromCanceled<string>(new CancellationToken(true)), CancellationToken.None);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cache.GetOrLoad("dev").Pending!);
        // Once the canceled load has finished, the entry no longer reports Loading, so a later
        // request does not keep waiting on it.
        Assert.False(cache.GetOrLoad("dev").Loading);
    }

    /// <summary>Asks again, as an editor does for an incomplete answer, while metadata loads.</summary>
    private static async Task<T> Until<T>(Func<Task<T>> ask, Func<T, bool> done)
    {
        // Attempts 0 to 50 give at most 51 asks with 100 ms pauses, about 5 seconds plus the time
        // taken by the asks.
        for (var attempt = 0; ; attempt++)
        {
            var answer = await ask();
            // After the last attempt, the answer is returned even if it does not satisfy done, so
            // the caller's assert reports the mismatch.
            if (done(answer) || attempt == 50)
                return answer;
            await Task.Delay(100);
        }
    }

    /// <summary>A Content-Length framed JSON-RPC client (StreamJsonRpc) over an in-memory duplex stream to RunAsync.</summary>
    private sealed class LspClient : IAsyncDisposable
    {
        public const string Uri = "file:///work/requests.odata";
        public const string Organization = "https://contoso.crm.example.test";
        /// <summary>
        /// Canceled in DisposeAsync to end RunAsync.
        /// </summary>
        private readonly CancellationTokenSource stop = new();
        private readonly JsonRpc rpc;
        /// <summary>
        /// Unbounded, so TryWrite from the notification handler always succeeds and notifications
        /// wait here until a test reads them.
        /// </summary>
        private readonly Channel<JsonNode> published = Channel.CreateUnbounded<JsonNode>();
        /// <summary>
        /// Incremented before each didOpen or didChange, so every text sent carries a new version.
        /// </summary>
        private int version;

        public LspClient(bool signInRequired = false)
        {
            // The server reads and writes on one end of the pair; the client uses the other end.
            var (client, server) = FullDuplexStream.CreatePair();
            // The schema loader either throws SignInRequiredException or reads the CSDL file. The
            // key loader declares accountnumber as the key of accounts. The choice and column
            // loaders return data only for industrycode and "{}" for any other column.
            Server = ODataLanguageServer.RunAsync(server, server, stop.Token,
                async (environment, token) => signInRequired
                    ? throw new SignInRequiredException()
                    : await DataverseODataSchema.ReadAsync(File.OpenRead(DataFile()), token),
                (environment, token) => DataverseAlternateKeys.ReadAsync(Json(
                    """{"value":[{"EntitySetName":"accounts","Keys":[{"KeyAttributes":["accountnumber"],"EntityKeyIndexStatus":"Active"}]}]}"""),
                    token),
                (environment, column, token) => DataverseChoiceOptions.ReadAsync(Json(column.Column != "industrycode" ? "{}" :
                    """{"OptionSet":{"Options":[{"Value":1,"Label":{"UserLocalizedLabel":{"Label":"Accounting"}}},{"Value":2,"Label":{"UserLocalizedLabel":{"Label":"Agriculture"}}}]}}"""),
                    token),
                (environment, column, token) => DataverseColumnDetails.ReadAsync(Json(column.Column != "industrycode" ? "{}" :
                    """{"DisplayName":{"UserLocalizedLabel":{"Label":"Industry"}},"SchemaName":"IndustryCode","AttributeType":"Picklist","RequiredLevel":{"Value":"ApplicationRequired"}}"""),
                    token));
            // SystemTextJsonFormatter makes results and notification parameters arrive as
            // System.Text.Json nodes.
            rpc = new JsonRpc(new HeaderDelimitedMessageHandler(client, client, new SystemTextJsonFormatter()));
            // publish queues every diagnostics notification; show keeps only the first showMessage
            // through ??=.
            Action<JsonNode> publish = notification => published.Writer.TryWrite(notification), show = notification => Shown ??= notification;
            // Each delegate's Method and Target are bound under an LSP method name. Single-object
            // deserialization passes the whole params object as one JsonNode.
            rpc.AddLocalRpcMethod(publish.Method, publish.Target, new("textDocument/publishDiagnostics") { UseSingleObjectParameterDeserialization = true });
            rpc.AddLocalRpcMethod(show.Method, show.Target, new("window/showMessage") { UseSingleObjectParameterDeserialization = true });
            // Listening starts only after both handlers are added.
            rpc.StartListening();
        }

        public Task Server { get; }

        /// <summary>The first window/showMessage notification.</summary>
        public JsonNode? Shown { get; private set; }

        public static async Task<LspClient> StartAsync(bool environment = false, bool signInRequired = false)
        {
            var lsp = new LspClient(signInRequired);
            await lsp.RequestAsync("initialize", new { capabilities = new { } });
            if (!environment)
                return lsp;
            await lsp.NotifyAsync("branenia/odata/setEnvironment", new { name = "dev", organizationUrl = Organization });
            if (!signInRequired)
            {
                // The schema has loaded once a schema error is published for a probe document.
                await lsp.NotifyAsync("textDocument/didOpen", new { textDocument = new { uri = Uri + ".probe", languageId = "odata", version = 1, text = "GET /acounts" } });
                // count: 1 passes over any earlier empty publication for the probe.
                await lsp.DiagnosticsAsync(Uri + ".probe", count: 1);
            }
            return lsp;
        }

        /// <summary>Opens (or reopens) the document and returns the messages of the first diagnostics that match.</summary>
        public async Task<string[]> OpenAsync(string text, Func<JsonArray, bool> until)
        {
            // The version is raised for each open, so reopening the same Uri replaces the earlier
            // text.
            await NotifyAsync("textDocument/didOpen", new { textDocument = new { uri = Uri, languageId = "odata", version = ++version, text } });
            while (true)
            {
                // Publications that fail the predicate, such as a parser-only pass, are read and
                // dropped.
                var diagnostics = (await DiagnosticsAsync())["diagnostics"]!.AsArray();
                if (until(diagnostics))
                    return [.. diagnostics.Select(diagnostic => (string)diagnostic!["message"]!)];
            }
        }

        /// <summary>The next diagnostics published for the document, with this many where given (the others are passed over).</summary>
        public async Task<JsonNode> DiagnosticsAsync(string uri = Uri, int? count = null)
        {
            // One 15-second timeout covers the whole loop, including every notification that is
            // passed over.
            var timeout = Soon();
            while (true)
            {
                // The read throws OperationCanceledException when nothing matching arrives in
                // time.
                var notification = await published.Reader.ReadAsync(timeout);
                if ((string?)notification["uri"] == uri && (count is null || notification["diagnostics"]!.AsArray().Count == count))
                    return notification;
            }
        }

        public async Task<string[]> CompleteAsync(string text, int line, int character, string? expected = null)
        {
            await NotifyAsync("textDocument/didChange", new
            {
                textDocument = new { uri = Uri, version = ++version }, contentChanges = new[] { new { text } },
            });
            // Waits for the next diagnostics on Uri, taken as the sign that the change has been
            // handled before completion is requested.
            await DiagnosticsAsync();
            return await Until(async () =>
            {
                var result = await RequestAsync("textDocument/completion", At(line, character));
                // LSP allows completion to answer with either a plain array or a list object with
                // items, so both shapes are accepted.
                var items = result is JsonArray array ? array : result!["items"]!.AsArray();
                // Without an expected label, the first answer is taken as it is.
                return items.Select(item => (string)item!["label"]!).ToArray();
            }, labels => expected is null || labels.Contains(expected));
        }

        public async Task<JsonNode> CodeActionAsync(string title, int line, int character)
        {
            var actions = await RequestAsync("textDocument/codeAction", new
            {
                textDocument = new { uri = Uri },
                range = new { start = new { line, character }, end = new { line, character } },
            });
            var action = actions!.AsArray().Single(action => (string?)action!["title"] == title)!;
            // Returns the first text edit of the first document change in the action's workspace
            // edit.
            return action["edit"]!["documentChanges"]![0]!["edits"]![0]!;
        }

        public object At(int line, int character) => new { textDocument = new { uri = Uri }, position = new { line, character } };

        /// <summary>
        /// Each request gets its own 15-second timeout.
        /// </summary>
        public Task<JsonNode?> RequestAsync(string method, object? parameters) => rpc.InvokeWithParameterObjectAsync<JsonNode?>(method, parameters, Soon());

        /// <summary>
        /// ThrowsAnyAsync also accepts subclasses of RemoteRpcException, and the error code is
        /// taken from the one thrown.
        /// </summary>
        public async Task<JsonRpcErrorCode?> ErrorAsync(string method, object? parameters)
            => (await Assert.ThrowsAnyAsync<RemoteRpcException>(() => RequestAsync(method, parameters))).ErrorCode;

        public Task NotifyAsync(string method, object? parameters) => rpc.NotifyWithParameterObjectAsync(method, parameters);

        private static CancellationToken Soon() => new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token;

        private static MemoryStream Json(string text) => new(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// CallerFilePath supplies the path of this source file, so the CSDL file is read from the
        /// Data folder beside the test sources.
        /// </summary>
        private static string DataFile([CallerFilePath] string source = "") =>
            Path.Combine(Path.GetDirectoryName(source)!, "Data", "odata-metadata.xml");

        public async ValueTask DisposeAsync()
        {
            // Canceling the token stops the server. Any exception from the server task is then
            // ignored, so disposal never fails a test.
            await stop.CancelAsync();
            rpc.Dispose();
            try { await Server; }
            catch (Exception) { }
        }
    }
}
