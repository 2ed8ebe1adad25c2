/*
 * Checks that the Visual Studio side reads the back end's answers through the environment editor
 * and the explorer transport. Each test runs a back-end connection in a fresh home with a saved
 * profile, then reads catalog, identity or table metadata through the Visual Studio classes.
 */
using BraneNia.DataverseExplorer.Services;
using BraneNia.Environments;
using BraneNia.UI;
using Newtonsoft.Json.Linq;

namespace BraneNia.Tests;

/// <summary>The Visual Studio side reads the back end's answers as `branenia backend serve` writes them (files linked from the VS project).</summary>
public sealed class VisualStudioContractTests
{
    [Fact]
    public async Task TheEnvironmentEditorShowsACertificateProfileAndTheTestedUser()
    {
        using var cli = new StandinCli();
        SignInTests.UseStandinBrowser(cli);
        CliBackendClient.Home = cli.Home;
        using var backend = new BackendServeConnection();
        // The profile editor sends its catalog reads and saves through this back-end connection.
        var profiles = new EnvironmentProfileEditor(backend);
        var certificate = JObject.Parse(BackendProcess.AppProfile("cert").ToJsonString());
        // The app profile's authentication kind is overwritten so that the editor below reads it
        // as a certificate profile.
        certificate["appAuthentication"]!["kind"] = 2;
        var empty = await profiles.ReadCatalogAsync(CancellationToken.None);
        // The save carries the revision read just before it and makes "cert" the current profile.
        await profiles.SaveAsync(empty["revision"], new JArray(certificate), "cert", CancellationToken.None);

        // Only the profile editor is given, so the view model reads and tests profiles through the
        // back end.
        var editor = new EnvironmentEditorViewModel(null!, profiles);
        await editor.InitializeAsync(new DataverseEnvironment { Name = "me", Url = BackendProcess.Url });
        Assert.Equal(AuthenticationTypes.Certificate, editor.Environments[0].AuthenticationType);
        await editor.TestConnectionCommand.ExecuteAsync(null);
        // A successful test leaves a status naming the signed-in user by a 36-character id.
        Assert.Matches("^Connected as [0-9a-f-]{36}\\.$", editor.Status);
    }

    [Fact]
    public async Task TheExplorerListsTablesWhoseDescriptionIsEmpty()
    {
        using var cli = new StandinCli();
        using var backend = await SaveAppProfileAsync(cli);
        var transport = new CliWebApiTransport(backend);

        // The tables come back in display-name order, and the third one, Project, has a null
        // Description.
        var tables = await transport.ListTablesAsync(new DataverseEnvironment { Name = "app", Url = BackendProcess.Url }, null!, CancellationToken.None);
        Assert.Equal(["Account", "Contact", "Project"], tables.Select(table => table.DisplayName));
        Assert.Null(tables[2].Description);
    }

    [Fact]
    public async Task TheExplorerExpandsATableIntoItsColumnsRelationshipsAndKeys()
    {
        using var cli = new StandinCli();
        using var backend = await SaveAppProfileAsync(cli);

        var children = await new CliWebApiTransport(backend).ReadTableChildrenAsync(
            new DataverseEnvironment { Name = "app", Url = BackendProcess.Url }, "account", CancellationToken.None);
        // Reading one table's children returns its columns, its many-to-one relations and its
        // alternate keys together.
        Assert.Contains(children.Metadata.Columns, column => column.LogicalName == "primarycontactid");
        Assert.Contains(children.Metadata.Relations, relation => relation.SchemaName == "account_primary_contact" && relation.Kind == ExplorerRelationKind.ManyToOne);
        Assert.Equal(["account_accountnumber"], children.Metadata.Keys.Select(key => key.LogicalName));
    }

    /// <summary>The back end in the stand-in's home, with the app-only profile "app" saved as the current one.</summary>
    internal static async Task<BackendServeConnection> SaveAppProfileAsync(StandinCli cli)
    {
        // Home must be set before the connection is made so that the back end runs in the given
        // cli's home.
        CliBackendClient.Home = cli.Home;
        var backend = new BackendServeConnection();
        var profiles = new EnvironmentProfileEditor(backend);
        await profiles.SaveAsync((await profiles.ReadCatalogAsync(CancellationToken.None))["revision"],
            new JArray(JObject.Parse(BackendProcess.AppProfile("app").ToJsonString())), "app", CancellationToken.None);
        // The caller owns the returned connection and disposes of it, as the tests do with using.
        return backend;
    }
}
