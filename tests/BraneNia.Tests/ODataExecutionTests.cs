using System.Diagnostics;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace BraneNia.Tests;

/// <summary>
/// Running the requests of a document over `branenia odata lsp --stdio`, the program itself, with an app-only profile
/// against the Dataverse stand-in (with-standin.sh).
/// </summary>
public sealed class ODataExecutionTests : IAsyncLifetime
{
    private const string Document = """
        ### First accounts
        # @name first
        # @assert status == 200
        GET /api/data/v9.2/accounts?$select=name,accountid&$top=2

        ### Create
        # @assert status == 204
        POST /accounts
        Content-Type: application/json

        {
          "name": "Copy of {{first.response.body.$.value[0].name}}",
          "accountnumber": "{{$guid}}"
        }

        ### Guarded
        # @if {{first.response.body.$.value[0].name}} == "nobody"
        GET /contacts

        ### Missing
        # @assert status == 200
        GET /accounts(00000000-0000-0000-0000-000000000001)
        """;

    private readonly StandinCli cli = new();
    /// <summary>
    /// Created with the test instance, so the whole test, including disposal and process exit, must
    /// finish within 60 seconds.
    /// </summary>
    private readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(60));
    private Process process = null!;
    private JsonRpc rpc = null!;

    public async Task InitializeAsync()
    {
        await cli.AddAppProfileAsync("app");
        process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "branenia"), "odata lsp --stdio")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        // Content-Length header framing over the child process's standard streams, as LSP uses.
        rpc = new JsonRpc(new HeaderDelimitedMessageHandler(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, new JsonMessageFormatter()));
        // The server pushes diagnostics on its own; this no-op handler accepts and discards them.
        rpc.AddLocalRpcMethod("textDocument/publishDiagnostics", new Action<JToken>(_ => { }));
        // StreamJsonRpc requires local methods to be added before listening starts.
        rpc.StartListening();
        await CallAsync("initialize", new { capabilities = new { } });
    }

    public async Task DisposeAsync()
    {
        // LSP expects shutdown before exit; the exit code of 0 checked below depends on that
        // order.
        await CallAsync("shutdown", null);
        await rpc.NotifyAsync("exit");
        await process.WaitForExitAsync(stop.Token);
        Assert.Equal(0, process.ExitCode);
        rpc.Dispose();
        cli.Dispose();
    }

    [Fact]
    public async Task RunsTheDocumentAndAnswersEachRow()
    {
        var progress = await RunAsync(Snapshot(1, Document));
        // There is one row per request, in document order.
        Assert.Equal(["Succeeded", "Succeeded", "Skipped", "Failed"], progress["rows"]!.Select(row => (string)row["state"]!));
        // The message combines the HTTP status with the count of failed assertions.
        Assert.Equal("404 Not Found; 1 of 1 assertions failed.", (string)progress["rows"]![3]!["message"]!);

        var first = await CallAsync("branenia/odata/runResponse", new { session = "s", runId = RunId, row = 0 });
        Assert.Equal(200, (int)first!["statusCode"]!);
        Assert.Contains("Contoso Ltd", (string)first["body"]!);
        // The raw text of the exchange omits the Authorization header.
        Assert.DoesNotContain("Authorization", (string)first["raw"]!);
        Assert.True((bool)first["assertions"]![0]!["passed"]!);
        var created = await CallAsync("branenia/odata/runResponse", new { session = "s", runId = RunId, row = 1 });
        // The placeholder was expanded from the first response's first name. It is looked for in
        // both the request and raw texts.
        Assert.Contains("\"name\": \"Copy of Contoso Ltd\"", (string)created!["request"]! + (string)created["raw"]!);
        var missing = await CallAsync("branenia/odata/runResponse", new { session = "s", runId = RunId, row = 3 });
        // expectedPreview shows the right side of the failed "status == 200" assertion.
        Assert.Equal("200", (string)missing!["assertions"]![0]!["expectedPreview"]!);
    }

    [Fact]
    public async Task ExportsBodiesHeadersAndAllRows()
    {
        await RunAsync(Snapshot(1, Document));
        var folder = Directory.CreateTempSubdirectory().FullName;
        // tab 0 exports the body of one row, and tab 1 below exports its raw text with headers.
        // Each returns 1 file written.
        Assert.Equal(1, (int)(await CallAsync("branenia/odata/exportRun", new { session = "s", runId = RunId, row = 0, tab = 0, destination = folder + "/first.json" }))!);
        Assert.Contains("Fabrikam", File.ReadAllText(folder + "/first.json"));
        Assert.Equal(1, (int)(await CallAsync("branenia/odata/exportRun", new { session = "s", runId = RunId, row = 0, tab = 1, destination = folder + "/first.txt" }))!);
        Assert.Contains("OData-Version: 4.0", File.ReadAllText(folder + "/first.txt"));
        // With no row and tab 2, every row that got a response is zipped: 3, since the skipped
        // request has none.
        Assert.Equal(3, (int)(await CallAsync("branenia/odata/exportRun", new { session = "s", runId = RunId, row = (int?)null, tab = 2, destination = folder + "/all.zip" }))!);
        using var zip = ZipFile.OpenRead(folder + "/all.zip");
        // Entries are named after @name where present ("first"), otherwise after the ### title.
        Assert.Equal(["first.raw.txt", "Create.raw.txt", "Missing.raw.txt"], zip.Entries.Select(entry => entry.Name));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task CompletesInspectsAndDiagnosesReferences()
    {
        var document = Snapshot(1, Document);
        await RunAsync(document);
        // Completing after "body.$." in a reference to a request that has run offers members of
        // its stored response.
        const string line = "\"x\": \"{{first.response.body.$.";
        var items = await CallAsync("branenia/odata/completeReference", new { document, line, column = line.Length });
        Assert.Contains(".value", items!.Select(item => (string)item["text"]!));
        // The inspection reads value[1] from the response stored by the run above.
        var inspected = await CallAsync("branenia/odata/inspectReference", new { document, expression = "first.response.body.$.value[1].name" });
        Assert.Equal("\"Fabrikam Inc\"", (string)inspected!["preview"]!);
        // Reference diagnostics work on a separate snapshot at revision 2, with no run needed.
        var diagnostics = await CallAsync("branenia/odata/referenceDiagnostics", Snapshot(2, "GET /accounts?$top={{tpo}}"));
        Assert.Equal("Unknown variable 'tpo'.", (string)diagnostics![0]!["message"]!);
    }

    [Fact]
    public async Task CancelsARunAndForgetsAClosedDocument()
    {
        // Forty requests keep the run going long enough for the cancel to arrive while it is still
        // running.
        var many = string.Concat(Enumerable.Repeat("###\nGET /accounts?$top=1\n\n", 40));
        Assert.True((bool)(await CallAsync("branenia/odata/startRun", new { document = Snapshot(1, many), runId = RunId, ownerWindow = 0 }))!);
        // cancelRun is a notification with no reply; the result is seen through progress.
        await rpc.NotifyWithParameterObjectAsync("branenia/odata/cancelRun", new { session = "s", runId = RunId });
        var progress = await WaitAsync();
        Assert.Equal("Canceled.", (string)progress["stopReason"]!);

        await rpc.NotifyWithParameterObjectAsync("branenia/odata/updateExecutionDocument", Snapshot(2, Document));
        var single = Guid.NewGuid();
        // Passing a line limits the run to a single request, hence the single row below.
        Assert.True((bool)(await CallAsync("branenia/odata/startRun", new { document = Snapshot(2, Document), runId = single, line = 3, ownerWindow = 0 }))!);
        Assert.Single((await WaitAsync(single))["rows"]!);
        await rpc.NotifyWithParameterObjectAsync("branenia/odata/closeExecutionDocument", new { session = "s" });
        // After the session is closed, progress for its run comes back as null.
        Assert.Null(await CallAsync("branenia/odata/runProgress", new { session = "s", runId = single, after = -1 }));
    }

    /// <summary>
    /// Shared by the tests; each test starts its own server process, so the same id does not
    /// collide between them.
    /// </summary>
    private static readonly Guid RunId = Guid.NewGuid();

    /// <summary>
    /// The environment "app" matches the profile added in InitializeAsync, and a call must carry
    /// the higher revision to replace an earlier snapshot of session "s".
    /// </summary>
    private static object Snapshot(long revision, string source) => new
    {
        session = "s", revision, source, environment = "app", organizationUrl = StandinCli.Url,
    };

    private async Task<JToken> RunAsync(object document)
    {
        Assert.True((bool)(await CallAsync("branenia/odata/startRun", new { document, runId = RunId, ownerWindow = 0 }))!);
        return await WaitAsync();
    }

    private async Task<JToken> WaitAsync(Guid? run = null)
    {
        // Starts with after = -1 and sends back the last revision seen on each call. The loop ends
        // when running is false and returns that final progress, and it is bounded only by the
        // shared 60-second token.
        for (long after = -1; ;)
        {
            var progress = (await CallAsync("branenia/odata/runProgress", new { session = "s", runId = run ?? RunId, after }))!;
            if (!(bool)progress["running"]!) return progress;
            after = (long)progress["revision"]!;
        }
    }

    /// <summary>
    /// Every request uses the shared token, so a server that never answers fails the test after 60
    /// seconds.
    /// </summary>
    private Task<JToken?> CallAsync(string method, object? parameters) => rpc.InvokeWithParameterObjectAsync<JToken?>(method, parameters, stop.Token);
}
