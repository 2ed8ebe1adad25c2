/*
 * Talks to the back end through the connection class that the Visual Studio side also uses. It
 * reads the catalog, saves a profile with the revision it read, reads the catalog back, and
 * expects an unknown operation to throw.
 */
using BraneNia.Environments;
using Newtonsoft.Json.Linq;

namespace BraneNia.Tests;

/// <summary>The Visual Studio side's client of `branenia backend serve` (BackendServeConnection, linked from the VS files).</summary>
public sealed class VisualStudioBackendTests
{
    [Fact]
    public async Task SavesAndReadsTheCatalogAndRaisesErrors()
    {
        // A plain TestCli is enough here, since saving and reading the catalog do not reach the
        // server.
        using var cli = new TestCli();
        // Home is set before the connection is created, so the back end runs against this test's
        // fresh home.
        CliBackendClient.Home = cli.Home;
        using var backend = new BackendServeConnection();

        // The first catalog read supplies the revision that the save must carry.
        var empty = await backend.SendAsync(new JObject { ["operation"] = "catalog" }, CancellationToken.None);
        await backend.SendAsync(new JObject
        {
            ["operation"] = "save",
            ["revision"] = empty["catalog"]!["revision"],
            ["profiles"] = new JArray(new JObject { ["name"] = "dev", ["organizationUrl"] = "https://contoso.crm.example.test" }),
            ["current"] = "dev",
        }, CancellationToken.None);
        var catalog = (await backend.SendAsync(new JObject { ["operation"] = "catalog" }, CancellationToken.None))["catalog"]!;

        Assert.Equal("dev", (string?)catalog["current"]);
        Assert.Equal("https://contoso.crm.example.test", (string?)catalog["profiles"]![0]!["organizationUrl"]);
        // An operation the back end does not know comes back as an error, which SendAsync raises
        // as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => backend.SendAsync(new JObject { ["operation"] = "nothing" }, CancellationToken.None));
    }
}
