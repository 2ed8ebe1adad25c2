/*
 * Starts the FetchXML language server in-process over a full-duplex stream pair and drives it with
 * a StreamJsonRpc LSP client. The server gets a profile store holding "dev" and backend
 * connections whose HttpClient is answered by MetadataApi. Published diagnostics are pushed into
 * an unbounded channel by the client's handler and read in order by the tests. Answers that depend
 * on metadata are polled, because metadata loads in the background. Each test calls StartAsync
 * first (initialize, then an optional setEnvironment, then didOpen). The 60-second stop token
 * bounds every wait, and cancelling it on dispose ends the server.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BraneNia.Cli;
using BraneNia.Cli.FetchXml;
using BraneNia.Connections;
using Nerdbank.Streams;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace BraneNia.Tests;

/// <summary>
/// `branenia fetchxml lsp` as CliComposition starts it (FetchXmlLanguageServer.RunAsync with profiles and BackendConnections),
/// driven by an LSP client, over a Web API that answers the metadata queries from two tables.
/// </summary>
public sealed class FetchXmlLanguageServerTests : IAsyncDisposable
{
    internal const string Accounts = """
        <fetch top="50" distinct="true">
          <entity name="account">
            <attribute name="name" />
            <attribute name="revenue" />
            <attribute name="statecode" />
            <order attribute="name" descending="false" />
            <link-entity name="contact" from="parentcustomerid" to="accountid" alias="c" link-type="outer">
              <attribute name="fullname" />
              <attribute name="emailaddress1" />
            </link-entity>
            <filter type="and">
              <condition attribute="statecode" operator="eq" value="0" />
              <condition attribute="createdon" operator="last-x-days" value="30" />
              <condition attribute="revenue" operator="between">
                <value>1000</value>
                <value>50000</value>
              </condition>
              <condition entityname="c" attribute="emailaddress1" operator="not-null" />
            </filter>
          </entity>
        </fetch>
        """;

    /// <summary>
    /// A query with several faults. Without an environment it yields six structural findings;
    /// selecting an environment adds three metadata findings (FX102, FX103, FX101) once the table
    /// metadata has loaded.
    /// </summary>
    internal const string Broken = """
        <fetch top="0">
          <entity name="account">
            <attribute name="nmae" />
            <order />
            <filter type="AND">
              <condition attribute="name" operator="last-x-days" value="3" />
              <condition attribute="statecode" operator="between" value="1" />
              <condition attribute="revenue" operator="equals" value="5" />
            </filter>
            <link-entity name="contactx" from="contactid" to="primarycontactid" />
            <bogus />
          </entity>
        </fetch>
        """;

    private const string Uri = "file:///q.fetch";
    /// <summary>
    /// Temporary home for the profile store; DisposeAsync deletes it.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("branenia-").FullName;
    /// <summary>
    /// One token for the whole test: it bounds every request, channel read and poll delay to 60
    /// seconds and is also the server's stop signal.
    /// </summary>
    private readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Unbounded, so the RPC handler's TryWrite always succeeds and publications are kept until a
    /// test reads them.
    /// </summary>
    private readonly Channel<JToken> published = Channel.CreateUnbounded<JToken>();
    private readonly JsonRpc client;
    private readonly Task server;

    public FetchXmlLanguageServerTests()
    {
        var store = new FileEnvironmentProfileStore(Path.Combine(home, "profiles"));
        // A constructor cannot await, so the add is waited on synchronously; the URL matches the
        // organizationUrl that setEnvironment later sends.
        store.AddAsync(new EnvironmentProfile("dev", new System.Uri("https://contoso.crm.example.test")), default).GetAwaiter().GetResult();
        // The handler is MetadataApi, so no request leaves the process; each sign-in is a
        // CountingSignIn from BackendConnectionsTests built with a one-hour TimeSpan.
        var connections = new BackendConnections(new HttpClient(new MetadataApi()), _ => new BackendConnectionsTests.CountingSignIn(TimeSpan.FromHours(1)));
        // Two connected streams: what one writes, the other reads. The server reads and writes
        // serverStream, and the client uses clientStream.
        var (clientStream, serverStream) = FullDuplexStream.CreatePair();
        // The server task is kept so that tests and DisposeAsync can await its end.
        server = FetchXmlLanguageServer.RunAsync(serverStream, serverStream, new(() => store), new(() => connections), stop.Token);
        // HeaderDelimitedMessageHandler uses LSP's Content-Length framing, and
        // JsonMessageFormatter is Newtonsoft-based, which is why answers arrive as JToken.
        client = new JsonRpc(new HeaderDelimitedMessageHandler(clientStream, clientStream, new JsonMessageFormatter()));
        // Registered before StartListening, so no publication can arrive before the handler is in
        // place.
        client.AddLocalRpcMethod("textDocument/publishDiagnostics", new Action<JToken>(notification => published.Writer.TryWrite(notification)));
        client.StartListening();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the server. Task.WhenAny then waits for it to end without
        // rethrowing its fault, so a test that already saw the ConnectionException still cleans
        // up.
        stop.Cancel();
        await Task.WhenAny(server);
        client.Dispose();
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Sends the parameters as one named object, as LSP requests expect, and ties the call to the
    /// stop token.
    /// </summary>
    private Task<JToken> Ask(string method, object parameters) => client.InvokeWithParameterObjectAsync<JToken>(method, parameters, stop.Token);

    private async Task StartAsync(string text, bool environment = true)
    {
        var capabilities = await Ask("initialize", new { processId = 1, capabilities = new { } });
        // The value 1 is LSP's Full sync kind, which is why each didChange below sends the whole
        // text as its only content change.
        Assert.Equal(1, (int)capabilities["capabilities"]!["textDocumentSync"]!["change"]!);
        if (environment)
            await client.NotifyWithParameterObjectAsync("branenia/fetchxml/setEnvironment", new { name = "dev", organizationUrl = "https://contoso.crm.example.test/" });
        // Opening the document triggers the first publishDiagnostics.
        await client.NotifyWithParameterObjectAsync("textDocument/didOpen", new { textDocument = new { uri = Uri, version = 1, text } });
    }

    private async Task<string> NextCodesAsync()
    {
        var notification = await published.Reader.ReadAsync(stop.Token);
        // Joins the codes of one publication in order; a publication with no diagnostics gives "".
        return string.Join(",", notification["diagnostics"]!.Select(diagnostic => (string)diagnostic["code"]!));
    }

    /// <summary>Reads publications until one has these codes (metadata findings arrive as their loads finish).</summary>
    private async Task WaitForCodesAsync(string expected)
    {
        // Skips earlier publications; if the expected list never comes, ReadAsync throws once the
        // stop token cancels.
        while (await NextCodesAsync() != expected)
        {
        }
    }

    /// <summary>
    /// LSP positions: a zero-based line and a zero-based character within that line.
    /// </summary>
    private static object At(int line, int character) => new { textDocument = new { uri = Uri }, position = new { line, character } };

    /// <summary>Metadata loads in the background: asks again until the answer has what the test waits for.</summary>
    private async Task<JToken> EventuallyAsync(string method, object parameters, Func<JToken, bool> done)
    {
        // Polls every 20 ms; the loop only ends on success or when the stop token cancels the
        // delay or the request.
        while (true)
        {
            var answer = await Ask(method, parameters);
            if (done(answer))
                return answer;
            await Task.Delay(20, stop.Token);
        }
    }

    /// <summary>
    /// With no waitFor, the first answer is taken; otherwise completion is asked again until that
    /// label appears among the items.
    /// </summary>
    private async Task<string[]> LabelsAsync(int line, int character, string? waitFor = null)
        => (await EventuallyAsync("textDocument/completion", At(line, character), answer => waitFor is null || answer.Any(item => (string)item["label"]! == waitFor)))
            .Select(item => (string)item["label"]!).ToArray();

    [Fact]
    public async Task ShutdownThenExitEndsTheServer()
    {
        await StartAsync("<fetch />", environment: false);
        // Orderly LSP exit: a shutdown request followed by the exit notification ends the server
        // task without a fault.
        await Ask("shutdown", new { });
        await client.NotifyAsync("exit");
        await server.WaitAsync(stop.Token);
    }

    [Fact]
    public async Task ExitWithoutShutdownIsAnError()
    {
        await StartAsync("<fetch />", environment: false);
        await client.NotifyAsync("exit");
        // An exit with no shutdown before it makes the server task fail with ConnectionException.
        await Assert.ThrowsAsync<ConnectionException>(() => server.WaitAsync(stop.Token));
    }

    [Fact]
    public async Task DiagnosticsFollowOpenChangeAndClose()
    {
        await StartAsync(Accounts);
        // The valid query publishes an empty list.
        Assert.Equal("", await NextCodesAsync());
        // The whole text is replaced, as the Full sync kind requires.
        await client.NotifyWithParameterObjectAsync("textDocument/didChange", new { textDocument = new { uri = Uri, version = 2 }, contentChanges = new[] { new { text = Broken } } });
        // The metadata codes come in later publications, after the loads finish, so this waits
        // rather than reading once.
        await WaitForCodesAsync("FX009,FX004,FX003,FX009,FX007,FX006,FX102,FX103,FX101");
        await client.NotifyWithParameterObjectAsync("textDocument/didChange", new { textDocument = new { uri = Uri, version = 3 }, contentChanges = new[] { new { text = "<fetch>\n  <entity name=\"account\">\n    <attribute name=\"name\">\n  </entity>\n</fetch>" } } });
        // The first publication after this change holds only the XML parser's codes for the
        // unclosed attribute element.
        Assert.Equal("XML:ERR_MissingXmlEndTag,XML:ERR_ExpectedXmlName", await NextCodesAsync());
        await client.NotifyWithParameterObjectAsync("textDocument/didClose", new { textDocument = new { uri = Uri } });
        // Closing publishes an empty list, which clears the document's diagnostics.
        Assert.Equal("", await NextCodesAsync());
    }

    [Fact]
    public async Task SelectingTheEnvironmentAddsMetadataFindings()
    {
        await StartAsync(Broken, environment: false);
        // Without an environment, only the six structural codes appear.
        Assert.Equal("FX009,FX004,FX003,FX009,FX007,FX006", await NextCodesAsync());
        Assert.Equal(["entity", "param"], await LabelsAsync(1, 3));
        await client.NotifyWithParameterObjectAsync("branenia/fetchxml/setEnvironment", new { name = "dev", organizationUrl = "https://contoso.crm.example.test/" });
        // Selecting the environment after the document is open adds the three metadata codes to
        // the same document.
        await WaitForCodesAsync("FX009,FX004,FX003,FX009,FX007,FX006,FX102,FX103,FX101");
    }

    [Fact]
    public async Task CompletesNamesTablesColumnsOperatorsAndChoices()
    {
        await StartAsync(Accounts);
        Assert.Equal(["fetch"], await LabelsAsync(0, 1));
        Assert.Equal(["all-attributes", "attribute", "order", "link-entity", "filter", "param"], await LabelsAsync(2, 5));
        Assert.Equal(12, (await LabelsAsync(0, 7)).Length);
        Assert.Equal(["account", "contact"], (await LabelsAsync(1, 16, "contact")).Order());
        Assert.Equal("parentcustomerid", (await LabelsAsync(6, 38, "parentcustomerid"))[0]);
        // Once statecode's metadata is there, only the operators its type supports are offered.
        var operators = await EventuallyAsync("textDocument/completion", At(11, 49), answer => answer.Any() && answer.All(item => (string)item["label"]! != "like"));
        Assert.Contains(operators, item => (string)item["label"]! == "in");
        Assert.DoesNotContain(operators, item => (string)item["label"]! == "last-x-days");
        var choices = await EventuallyAsync("textDocument/completion", At(11, 60), answer => answer.Any());
        Assert.Equal([("Active", "0"), ("Inactive", "1")], choices.Select(item => ((string)item["label"]!, (string)item["textEdit"]!["newText"]!)));
    }

    [Fact]
    public async Task HoversTablesColumnsAndOperators()
    {
        await StartAsync(Accounts);
        var table = await EventuallyAsync("textDocument/hover", At(1, 19), answer => answer is { Type: JTokenType.Object });
        Assert.Equal("Account (account)\nType: Standard\n\nBusiness that represents a customer.", (string)table["contents"]!["value"]!);
        var column = await EventuallyAsync("textDocument/hover", At(3, 24), answer => answer is { Type: JTokenType.Object });
        Assert.Equal("Annual Revenue (account.revenue)\nType: Money", (string)column["contents"]!["value"]!);
        Assert.StartsWith("eq\nTests whether the operands are equal.", (string)(await Ask("textDocument/hover", At(11, 50)))["contents"]!["value"]!);
    }

    [Fact]
    public async Task FormatsTheDocumentOrARange()
    {
        await StartAsync("<fetch top=\"5\"><entity name=\"account\"><attribute name=\"name\"/><filter><condition attribute=\"statecode\" operator=\"eq\" value=\"0\"/></filter></entity></fetch>", environment: false);
        var edits = await Ask("textDocument/formatting", new { textDocument = new { uri = Uri }, options = new { tabSize = 2, insertSpaces = true } });
        // The one-line query has eight tags and so seven gaps between them, giving seven edits.
        // The first inserts a newline and a two-space indent before <entity>.
        Assert.Equal(7, edits.Count());
        Assert.Equal("\n  ", (string)edits[0]!["newText"]!);
        // Every line of the new text starts at column 0.
        await client.NotifyWithParameterObjectAsync("textDocument/didChange", new { textDocument = new { uri = Uri, version = 2 }, contentChanges = new[] { new { text = "<fetch>\n<entity name=\"a\">\n<attribute name=\"b\"/>\n</entity>\n</fetch>" } } });
        var range = await Ask("textDocument/rangeFormatting", new { textDocument = new { uri = Uri }, range = new { start = new { line = 2, character = 0 }, end = new { line = 3, character = 0 } }, options = new { tabSize = 2, insertSpaces = true } });
        Assert.Equal("""[{"range":{"start":{"line":2,"character":0},"end":{"line":2,"character":0}},"newText":"    "}]""", range.ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public async Task FoldsMultiLineElements()
    {
        await StartAsync(Accounts, environment: false);
        var folds = await Ask("textDocument/foldingRange", new { textDocument = new { uri = Uri } });
        // One range per element that spans several lines, in order of start line, matching
        // Accounts: fetch 0-20, entity 1-19, link-entity 6-9, filter 10-18, the between condition
        // 13-16.
        Assert.Equal("0-20,1-19,6-9,10-18,13-16", string.Join(",", folds.Select(fold => $"{fold["startLine"]}-{fold["endLine"]}")));
    }

    [Fact]
    public async Task ListsRelationshipsBetweenTwoTables()
    {
        await StartAsync(Accounts);
        // Each route from account to contact has a label of the form "schema (from → to)". A
        // many-to-many route goes through the intersect table with a nested child link; a
        // one-to-many route links contact directly.
        var choices = await Ask("branenia/fetchxml/relationships", new { parent = "account", linked = "contact" });
        Assert.Equal("""
            [{"label":"accountcontacts_association (accountid → accountid)","link":{"table":"accountcontacts","from":"accountid","to":"accountid","child":{"table":"contact","from":"contactid","to":"contactid"}}},{"label":"contact_customer_accounts (parentcustomerid → accountid)","link":{"table":"contact","from":"parentcustomerid","to":"accountid"}}]
            """, choices.ToString(Newtonsoft.Json.Formatting.None));
        // For an unknown parent table the result is null (MetadataApi answers 404 for it).
        Assert.Null(await Ask("branenia/fetchxml/relationships", new { parent = "nosuch", linked = "contact" }));
    }

    /// <summary>The EntityDefinitions queries the loaders send, answered from two tables; top-level $select is honoured.</summary>
    private sealed class MetadataApi : HttpMessageHandler
    {
        /// <summary>
        /// Wraps text in the localized-label shape that the display name and description fields
        /// take.
        /// </summary>
        private static JsonObject Label(string text) => new() { ["UserLocalizedLabel"] = new JsonObject { ["Label"] = text } };

        /// <summary>
        /// AttributeTypeName.Value is the type followed by "Type", and IsPrimaryId is true only for
        /// Uniqueidentifier columns.
        /// </summary>
        private static JsonObject Column(string name, string type, string display) => new()
        {
            ["LogicalName"] = name, ["SchemaName"] = name, ["AttributeType"] = type, ["AttributeTypeName"] = new JsonObject { ["Value"] = type + "Type" },
            ["DisplayName"] = Label(display), ["Description"] = Label(""), ["IsPrimaryId"] = type == "Uniqueidentifier",
        };

        private static readonly JsonObject OneToMany = new()
        {
            ["SchemaName"] = "contact_customer_accounts", ["ReferencedEntity"] = "account", ["ReferencedAttribute"] = "accountid",
            ["ReferencingEntity"] = "contact", ["ReferencingAttribute"] = "parentcustomerid",
        };

        private static readonly JsonObject ManyToMany = new()
        {
            ["SchemaName"] = "accountcontacts_association", ["Entity1LogicalName"] = "account", ["Entity2LogicalName"] = "contact",
            ["IntersectEntityName"] = "accountcontacts", ["Entity1IntersectAttribute"] = "accountid", ["Entity2IntersectAttribute"] = "contactid",
        };

        /// <summary>
        /// Both tables hold the same relationship objects. Each copy is DeepCloned because a
        /// System.Text.Json node can belong to only one parent.
        /// </summary>
        private static readonly Dictionary<string, JsonObject> Tables = new()
        {
            ["account"] = new()
            {
                ["LogicalName"] = "account", ["DisplayName"] = Label("Account"), ["TableType"] = "Standard",
                ["Description"] = Label("Business that represents a customer."), ["PrimaryIdAttribute"] = "accountid",
                ["Attributes"] = new JsonArray(Column("accountid", "Uniqueidentifier", "Account"), Column("name", "String", "Account Name"),
                    Column("statecode", "State", "Status"), Column("revenue", "Money", "Annual Revenue"), Column("createdon", "DateTime", "Created On"),
                    Column("primarycontactid", "Lookup", "Primary Contact")),
                ["ManyToOneRelationships"] = new JsonArray(), ["OneToManyRelationships"] = new JsonArray(OneToMany.DeepClone()),
                ["ManyToManyRelationships"] = new JsonArray(ManyToMany.DeepClone()), ["Keys"] = new JsonArray(),
            },
            ["contact"] = new()
            {
                ["LogicalName"] = "contact", ["DisplayName"] = Label("Contact"), ["TableType"] = "Standard", ["PrimaryIdAttribute"] = "contactid",
                ["Attributes"] = new JsonArray(Column("contactid", "Uniqueidentifier", "Contact"), Column("fullname", "String", "Full Name"),
                    Column("parentcustomerid", "Customer", "Company Name"), Column("emailaddress1", "String", "Email")),
                ["ManyToOneRelationships"] = new JsonArray(OneToMany.DeepClone()), ["OneToManyRelationships"] = new JsonArray(),
                ["ManyToManyRelationships"] = new JsonArray(ManyToMany.DeepClone()), ["Keys"] = new JsonArray(),
            },
        };

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Cuts the "/api/data/v9.2/" prefix after unescaping, so the quoted key segments can
            // be compared as plain text.
            var path = System.Uri.UnescapeDataString(request.RequestUri!.AbsolutePath)["/api/data/v9.2/".Length..];
            var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query);
            // Stays null for any path not matched below, which becomes a 404.
            JsonNode? answer = null;
            // The bare table list carries only each table's LogicalName.
            if (path == "EntityDefinitions")
                answer = new JsonObject { ["value"] = new JsonArray(Tables.Keys.Select(name => new JsonObject { ["LogicalName"] = name }).ToArray()) };
            else if (path == "EntityDefinitions(LogicalName='account')/Attributes(LogicalName='statecode')/Microsoft.Dynamics.CRM.StateAttributeMetadata")
                answer = new JsonObject { ["OptionSet"] = new JsonObject { ["Options"] = new JsonArray(
                    new JsonObject { ["Value"] = 0, ["Label"] = Label("Active") }, new JsonObject { ["Value"] = 1, ["Label"] = Label("Inactive") }) } };
            else if (path.StartsWith("EntityDefinitions(LogicalName='", StringComparison.Ordinal) && Tables.TryGetValue(path[31..^2], out var table))
            {
                // Reached for a path such as EntityDefinitions(LogicalName='account'), where the
                // slice from index 31 up to two characters from the end gives account. The kept
                // list holds the $select names plus each $expand name with its options in
                // parentheses cut off, so $expand=Attributes($select=LogicalName) keeps
                // Attributes.
                var kept = (query["$select"] + "," + string.Join(",", (query["$expand"] ?? "").Split(',').Select(part => part.Split('(')[0]))).Split(',');
                // Copies only the top-level properties that are kept, cloned because the originals
                // already belong to Tables; a nested $select inside $expand has no effect, so
                // whole arrays come back.
                answer = new JsonObject(table.Where(property => kept.Contains(property.Key)).Select(property => KeyValuePair.Create(property.Key, property.Value?.DeepClone())));
            }
            return Task.FromResult(answer is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.ToJsonString(), System.Text.Encoding.UTF8, "application/json") });
        }
    }
}
