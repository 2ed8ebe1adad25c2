/*
 * Starts a new backend process for every test, since xUnit builds a new instance per test and
 * Dispose kills the process and deletes its home, so nothing kept in that home carries over. Each
 * test speaks the JSON-lines protocol through BackendProcess. The catalog tests save, import and
 * rename profiles and check the catalog echoed back; the connection tests test draft profiles,
 * sign in with a device code, send Web API requests through named pipes, cancel one, and check
 * which bad input and signals keep or end the server.
 */
using System.Text.Json.Nodes;
using static BraneNia.Tests.BackendProcess;

namespace BraneNia.Tests;

/// <summary>`branenia backend serve`: JSON lines in, events out; Dataverse and sign-in through the stand-in.</summary>
public sealed class BackendServerTests : IDisposable
{
    private readonly BackendProcess backend = new();

    public void Dispose() => backend.Dispose();

    /// <summary>
    /// Reads the profile names, in the order given, from an answer that carries a catalog; an
    /// answer without one throws.
    /// </summary>
    private static string[] Names(JsonObject answer)
        => answer["catalog"]!["profiles"]!.AsArray().Select(profile => (string)profile!["name"]!).ToArray();

    private static (string?, string?) Error(JsonObject answer) => ((string?)answer["code"], (string?)answer["message"]);

    /// <summary>
    /// Fetches the current revision first so the save is not refused as stale, then saves the given
    /// profiles and makes the first one current; at least one profile is needed, or profiles[0]
    /// throws.
    /// </summary>
    private JsonObject Save(params JsonObject[] profiles)
    {
        var revision = (string?)backend.Ask("catalog").Answer["catalog"]!["revision"];
        return backend.Ask("save", new() { ["revision"] = revision, ["profiles"] = new JsonArray(profiles), ["current"] = (string?)profiles[0]["name"] }).Answer;
    }

    [Fact]
    public void CatalogSaveAndStaleRevision()
    {
        // The ready line arrives before any request, with the all-zero id and protocol version 1.
        Assert.Equal("""{"id":"00000000-0000-0000-0000-000000000000","kind":"ready","version":1}""", backend.Ready.ToJsonString());
        var saved = Save(Profile("dev"));
        Assert.Equal(["dev"], Names(saved));
        Assert.Equal("dev", (string?)saved["catalog"]!["current"]);
        // The all-zero revision does not match the one just saved, so this save, which would have
        // left no profiles, is refused and the catalog still holds dev.
        var stale = backend.Ask("save", new() { ["revision"] = Guid.Empty.ToString(), ["profiles"] = new JsonArray() }).Answer;
        Assert.Equal(("configuration", "The environment catalog changed. Reload it before saving."), Error(stale));
        Assert.Equal(["dev"], Names(backend.Ask("catalog").Answer));
    }

    [Fact]
    public void ImportMergesAndRefusesConflicts()
    {
        // Starting from an empty catalog, import adds both profiles and takes the current one from
        // the request.
        var imported = backend.Ask("import", new() { ["profiles"] = new JsonArray(Profile("dev"), Profile("qa")), ["current"] = "qa" }).Answer;
        Assert.Equal(["dev", "qa"], Names(imported));
        Assert.Equal("qa", (string?)imported["catalog"]!["current"]);
        // The same name with a different URL is refused, not overwritten or renamed.
        var conflict = backend.Ask("import", new() { ["profiles"] = new JsonArray(Profile("dev", "https://other.crm.example.test")) }).Answer;
        Assert.Equal(("configuration", "Environment 'dev' conflicts with an existing profile."), Error(conflict));
    }

    [Fact]
    public void ImportVsixRenamesClashesOncePerSource()
    {
        backend.Ask("import", new() { ["profiles"] = new JsonArray(Profile("dev")) });
        // A random source in N form, 32 hex digits, so no earlier import shares it.
        var source = Guid.NewGuid().ToString("N");
        JsonObject Import() => backend.Ask("importVsix", new()
        {
            ["importSource"] = source, ["profiles"] = new JsonArray(Profile("dev", "https://vs.crm.example.test"), Profile("qa")),
        }).Answer;
        var imported = Import();
        // The catalog's dev points at the default URL and the incoming dev at another, so the
        // incoming one is kept as "dev VS" while qa is added unchanged.
        Assert.Equal(["dev → dev VS"], imported["renamedProfiles"]!.AsArray().Select(item => (string)item!));
        Assert.Equal(["dev", "dev VS", "qa"], Names(imported));
        // Importing the same profiles again from the same source reports no renames.
        Assert.Empty(Import()["renamedProfiles"]!.AsArray());
    }

    [Fact]
    public void RenameKeepsTheCurrentSelection()
    {
        Save(Profile("dev"));
        var renamed = backend.Ask("rename", new() { ["environment"] = "dev", ["newName"] = "test" }).Answer;
        Assert.Equal(["test"], Names(renamed));
        Assert.Equal("test", (string?)renamed["catalog"]!["current"]);
    }

    [Fact]
    public void TestAppOnlyDraftAndMissingCredential()
    {
        // The profile is tested without being saved; its app authentication names the credentials
        // DEV.
        var answer = backend.Ask("test", new() { ["profile"] = AppProfile("draft") }).Answer;
        Assert.Equal("identity", (string?)answer["kind"]);
        // The app principal is "app:" followed by the tenant id and the client id.
        Assert.Equal($"app:{Tenant}:{AppClient}", (string?)answer["principal"]);
        Assert.True(Guid.TryParse((string?)answer["identity"]!["userId"], out _));

        // A second server with no client secret, disposed at the end of the test together with the
        // first.
        using var missing = new BackendProcess(clientSecret: null);
        var error = missing.Ask("test", new() { ["profile"] = AppProfile("draft") }).Answer;
        Assert.Equal(("configuration", "draft"), ((string?)error["code"], (string?)error["environment"]));
        // The error names the variable it looked for, DEV_CLIENT_SECRET, which is the profile's
        // DEV with _CLIENT_SECRET appended.
        Assert.Equal("""{"source":1,"name":"DEV_CLIENT_SECRET"}""", error["credentialReference"]!.ToJsonString());
    }

    [Fact]
    public void TestUserDraftWithDeviceCode()
    {
        var (answer, events, _) = backend.Ask("test", new() { ["profile"] = Profile("draft"), ["signInMethod"] = "device-code" });
        // Device-code sign-in sends exactly one instructions event before the answer.
        Assert.Contains("enter the code", (string?)Assert.Single(events)["message"]);
        Assert.Equal("identity", (string?)answer["kind"]);
        // Testing a draft does not add it to the catalog.
        Assert.Empty(Names(backend.Ask("catalog").Answer));
    }

    [Fact]
    public void SignInRequestAndSignOut()
    {
        Save(Profile("dev"));
        // A local function so each request gets a new JsonObject: Send writes id and operation
        // into it, and the variants below change one field without touching the other requests.
        JsonObject WhoAmI() => new() { ["environment"] = "dev", ["organizationUrl"] = Url, ["method"] = "GET", ["path"] = "/api/data/v9.2/WhoAmI" };
        // The saved profile has no sign-in yet, so the request is refused with signInRequired.
        Assert.Equal("signInRequired", (string?)backend.Ask("request", WhoAmI()).Answer["code"]);

        var (signedIn, instructions, _) = backend.Ask("signIn", new() { ["environment"] = "dev", ["organizationUrl"] = Url, ["signInMethod"] = "device-code" });
        Assert.Single(instructions);
        var principal = (string?)signedIn["principal"];
        Assert.StartsWith($"user:{Tenant}:", principal);

        var (response, _, body) = backend.Ask("request", WhoAmI());
        Assert.Equal(("response", 200, principal), ((string?)response["kind"], (int?)response["status"], (string?)response["principal"]));
        // The principal ends with the user's GUID, whose 36-character form [^36..] takes and which
        // must equal the UserId that WhoAmI returned.
        Assert.Equal(principal![^36..], (string?)JsonNode.Parse(body!)!["UserId"]);
        // Response headers come as arrays of values.
        Assert.Equal("4.0", (string?)response["headers"]!["OData-Version"]![0]);

        var changed = WhoAmI();
        changed["organizationUrl"] = "https://other.crm.example.test";
        // The organization URL in the request must match the saved profile's.
        Assert.Equal(("configuration", "The selected Dataverse profile changed."), Error(backend.Ask("request", changed).Answer));
        var otherIdentity = WhoAmI();
        otherIdentity["expectedPrincipal"] = "user:someone-else";
        // An expectedPrincipal other than the signed-in one fails with code connection.
        Assert.Equal("connection", (string?)backend.Ask("request", otherIdentity).Answer["code"]);

        Assert.Equal("signedOut", (string?)backend.Ask("signOut", new() { ["environment"] = "dev" }).Answer["kind"]);
        // After signOut the same request needs a sign-in again.
        Assert.Equal("signInRequired", (string?)backend.Ask("request", WhoAmI()).Answer["code"]);
    }

    [Fact]
    public void RequestUploadsTheBodyThroughThePipe()
    {
        Save(AppProfile("app"));
        // contentLength 24 is the UTF-8 byte count of {"name":"Fourth Coffee"}: 1 + 6 + 1 + 15 +
        // 1.
        var (response, _, body) = backend.Ask("request", new()
        {
            ["environment"] = "app", ["organizationUrl"] = Url, ["method"] = "POST", ["path"] = "/api/data/v9.2/accounts",
            ["upload"] = true, ["contentLength"] = 24,
            ["headers"] = new JsonObject { ["Content-Type"] = new JsonArray("application/json"), ["Prefer"] = new JsonArray("return=representation") },
        }, """{"name":"Fourth Coffee"}""");
        // Ask wrote the body into the pipe and read the answer back from it; 201 with the name
        // echoed shows the upload arrived.
        Assert.Equal(201, (int?)response["status"]);
        Assert.Equal("Fourth Coffee", (string?)JsonNode.Parse(body!)!["name"]);
    }

    [Fact]
    public void CancelEndsTheRunningRequest()
    {
        Save(AppProfile("app"));
        // Sent without Ask so the test can act between events: it leaves the pipe unconnected and
        // sends cancel under the same id.
        var id = backend.Send("request", new() { ["environment"] = "app", ["organizationUrl"] = Url, ["path"] = "/api/data/v9.2/WhoAmI" });
        Assert.Equal("pipe", (string?)backend.Read()["kind"]);
        backend.Send("cancel", id: id);
        var cancelled = backend.Read();
        // The next line is an error for that request's id, with code cancelled and the app
        // environment.
        Assert.Equal((id, "error", "cancelled", "app"), ((string?)cancelled["id"], (string?)cancelled["kind"], (string?)cancelled["code"], (string?)cancelled["environment"]));
    }

    [Fact]
    public void MalformedLinesAndUnknownOperationsDoNotEndTheServer()
    {
        backend.WriteLine("not json");
        var malformed = backend.Read();
        // A line that is not JSON has no id to echo, so the error carries the all-zero id.
        Assert.Equal(("malformed", Guid.Empty.ToString()), ((string?)malformed["code"], (string?)malformed["id"]));
        // Valid JSON with an id but a profile whose shape is not accepted: the error keeps that
        // id.
        backend.WriteLine("{\"id\":\"00000000-0000-0000-0000-0000000000aa\",\"operation\":\"test\",\"profile\":{\"userAuthentication\":{\"tenantId\":\"x\"}}}");
        var typo = backend.Read();
        Assert.Equal(("malformed", "00000000-0000-0000-0000-0000000000aa"), ((string?)typo["code"], (string?)typo["id"]));
        Assert.Equal(("unknownOperation", "Unknown operation 'sync'."), Error(backend.Ask("sync").Answer));
        Assert.Equal("catalog", (string?)backend.Ask("catalog").Answer["kind"]);
        // The server kept running through all three errors and exits with 0 once its input ends.
        Assert.Equal(0, backend.Close());
    }

    [Fact]
    public void CtrlCEndsAnIdleServer() => Assert.Equal(130, backend.Interrupt());
}
