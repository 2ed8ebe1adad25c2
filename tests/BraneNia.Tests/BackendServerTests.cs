using System.Text.Json;
using System.Text.Json.Nodes;
using BraneNia.Cli;
using BraneNia.Connections;

namespace BraneNia.Tests;

/// <summary>`backend serve`: JSON lines in, events out, through BackendServer over the file profile store.</summary>
public sealed class BackendServerTests : IDisposable
{
    private const string Url = "https://contoso.crm.example.test";
    private readonly string home = Directory.CreateTempSubdirectory("branenia-").FullName;

    public void Dispose() => Directory.Delete(home, true);

    private static JsonObject Profile(string name, string url = Url) => new() { ["name"] = name, ["organizationUrl"] = url };

    private static JsonObject Request(string operation, int id, JsonObject? fields = null)
    {
        var request = fields ?? new JsonObject();
        request["id"] = Id(id);
        request["operation"] = operation;
        return request;
    }

    private static string Id(int id) => new Guid(id, 0, 0, new byte[8]).ToString();

    private async Task<JsonObject[]> ServeAsync(
        Func<EnvironmentProfile, InteractiveSignInMethod?, nint, Func<string, Task>, CancellationToken, Task<WhoAmIResult>>? test,
        params object[] lines)
    {
        var input = new StringReader(string.Join('\n', lines.Select(line => line is JsonObject json ? json.ToJsonString() : line)));
        var output = new StringWriter();
        var server = new BackendServer(
            new FileEnvironmentProfileStore(Path.Combine(home, "profiles")),
            new BackendConnections(new HttpClient(), _ => throw new NotSupportedException()),
            test ?? ((_, _, _, _, _) => throw new NotSupportedException()));
        await server.RunAsync(input, output, CancellationToken.None);
        var events = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!.AsObject()).ToArray();
        Assert.Equal("""{"id":"00000000-0000-0000-0000-000000000000","kind":"ready","version":1}""", events[0].ToJsonString());
        return events[1..];
    }

    private static JsonObject Single(JsonObject[] events, int id, string kind)
    {
        var found = Assert.Single(events, item => (string?)item["id"] == Id(id));
        Assert.Equal(kind, (string?)found["kind"]);
        return found;
    }

    private static string[] Names(JsonObject catalogEvent)
        => catalogEvent["catalog"]!["profiles"]!.AsArray().Select(profile => (string)profile!["name"]!).ToArray();

    [Fact]
    public async Task CatalogSaveAndStaleRevision()
    {
        var empty = Single(await ServeAsync(null, Request("catalog", 1)), 1, "catalog");
        Assert.Equal(Guid.Empty.ToString(), (string?)empty["catalog"]!["revision"]);

        var saved = Single(await ServeAsync(null, Request("save", 2, new()
        {
            ["revision"] = Guid.Empty.ToString(), ["profiles"] = new JsonArray(Profile("dev")), ["current"] = "dev",
        })), 2, "catalog");
        Assert.Equal(["dev"], Names(saved));
        Assert.Equal("dev", (string?)saved["catalog"]!["current"]);

        var stale = Single(await ServeAsync(null, Request("save", 3, new()
        {
            ["revision"] = Guid.Empty.ToString(), ["profiles"] = new JsonArray(),
        })), 3, "error");
        Assert.Equal(("configuration", "The environment catalog changed. Reload it before saving."), ((string?)stale["code"], (string?)stale["message"]));
    }

    [Fact]
    public async Task ImportMergesAndRefusesConflicts()
    {
        var events = await ServeAsync(null, Request("import", 1, new() { ["profiles"] = new JsonArray(Profile("dev"), Profile("qa")), ["current"] = "qa" }));
        var imported = Single(events, 1, "catalog");
        Assert.Equal(["dev", "qa"], Names(imported));
        Assert.Equal("qa", (string?)imported["catalog"]!["current"]);

        var conflict = Single(await ServeAsync(null, Request("import", 2, new() { ["profiles"] = new JsonArray(Profile("dev", "https://other.crm.example.test")) })), 2, "error");
        Assert.Equal("Environment 'dev' conflicts with an existing profile.", (string?)conflict["message"]);
    }

    [Fact]
    public async Task ImportVsixRenamesClashesOncePerSource()
    {
        var source = Guid.NewGuid().ToString("N");
        JsonObject Import(int id) => Request("importVsix", id, new()
        {
            ["importSource"] = source, ["profiles"] = new JsonArray(Profile("dev", "https://vs.crm.example.test"), Profile("qa")),
        });
        await ServeAsync(null, Request("import", 1, new() { ["profiles"] = new JsonArray(Profile("dev")) }));
        var imported = Single(await ServeAsync(null, Import(2)), 2, "catalog");
        Assert.Equal(["dev → dev VS"], imported["renamedProfiles"]!.AsArray().Select(item => (string)item!));
        Assert.Equal(["dev", "dev VS", "qa"], Names(imported));
        Assert.Empty(Single(await ServeAsync(null, Import(3)), 3, "catalog")["renamedProfiles"]!.AsArray());
    }

    [Fact]
    public async Task RenameKeepsTheCurrentSelection()
    {
        await ServeAsync(null, Request("import", 1, new() { ["profiles"] = new JsonArray(Profile("dev")), ["current"] = "dev" }));
        var renamed = Single(await ServeAsync(null, Request("rename", 2, new() { ["environment"] = "dev", ["newName"] = "test" })), 2, "catalog");
        Assert.Equal(["test"], Names(renamed));
        Assert.Equal("test", (string?)renamed["catalog"]!["current"]);
    }

    [Fact]
    public async Task MalformedLinesAndUnknownOperationsDoNotEndTheServer()
    {
        var events = await ServeAsync(null, "not json", Request("sync", 1), """{"id":"x"}""", Request("catalog", 2));
        Assert.Equal(2, events.Count(item => (string?)item["code"] == "malformed" && (string?)item["id"] == Guid.Empty.ToString()));
        Assert.Equal("unknownOperation", (string?)Single(events, 1, "error")["code"]);
        Single(events, 2, "catalog");
    }

    [Fact]
    public async Task CancelStopsTheRunningRequest()
    {
        var events = await ServeAsync(async (_, _, _, _, token) =>
            {
                await Task.Delay(Timeout.Infinite, token);
                return null!;
            },
            Request("test", 1, new() { ["profile"] = Profile("draft") }), Request("cancel", 1));
        var cancelled = Single(events, 1, "error");
        Assert.Equal(("cancelled", "draft"), ((string?)cancelled["code"], (string?)cancelled["environment"]));
    }
}
