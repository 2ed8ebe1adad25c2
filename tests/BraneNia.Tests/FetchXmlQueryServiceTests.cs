/*
 * Runs a FetchXML query through FetchXmlQueryService, using a Web API client whose
 * CliWebApiTransport goes to a backend process saved with an app profile over a StandinCli. It
 * reads page 1, shows it, then reads page 2, and checks the rows and the More flag of each page.
 */
using BraneNia.DataverseExplorer.Services;
using BraneNia.Environments;
using BraneNia.FetchXml;
using BraneNia.WebApi;

namespace BraneNia.Tests;

/// <summary>
/// The Visual Studio FetchXML run (FetchXmlQueryService, the Web API client and CliWebApiTransport, linked from the VS files):
/// the table lookup and each page's $batch go through `branenia backend serve` to the stand-in.
/// </summary>
public sealed class FetchXmlQueryServiceTests
{
    [Fact]
    public async Task PagesAQueryThroughBatchesOverTheBackEnd()
    {
        using var cli = new StandinCli();
        using var backend = await VisualStudioContractTests.SaveAppProfileAsync(cli);
        var transport = new CliWebApiTransport(backend);
        var queries = new FetchXmlQueryService(new ActiveEnvironment(), new BackendDataverseConnection(transport));

        // With 2 as the third argument, the three matching accounts come back as pages of two and
        // one.
        var run = await queries.StartAsync(new FetchXmlExecutionInput("account",
            "<fetch><entity name=\"account\"><attribute name=\"name\"/><order attribute=\"name\"/>" +
            "<filter><condition attribute=\"name\" operator=\"in\"><value>Adventure Works</value><value>Contoso Ltd</value><value>Fabrikam Inc</value>" +
            "</condition></filter></entity></fetch>"), 2, CancellationToken.None);
        var first = await run.ReadAsync(run.FirstPage, CancellationToken.None);
        run.Show(run.FirstPage, first);
        var second = await run.ReadAsync(2, CancellationToken.None);

        // The order on name sorts ascending, so page 1 holds the two names that sort first.
        Assert.Equal(["Adventure Works", "Contoso Ltd"], first.Result.Rows.Select(row => row[0]));
        // More is true on page 1 because a third row remains, and false on page 2, which holds the
        // last one.
        Assert.True(first.Page.More);
        Assert.Equal(["Fabrikam Inc"], second.Result.Rows.Select(row => row[0]));
        Assert.False(second.Page.More);
    }

    /// <summary>
    /// Always reports app at BackendProcess.Url as the active environment; the other two members
    /// throw NotSupportedException.
    /// </summary>
    private sealed class ActiveEnvironment : IEnvironmentProvider
    {
        public Task<DataverseEnvironment> GetActiveEnvironmentAsync(bool allowInteraction) =>
            Task.FromResult(new DataverseEnvironment { Name = "app", Url = BackendProcess.Url });

        public Task<IList<DataverseEnvironment>> GetAvailableEnvironmentsAsync() => throw new NotSupportedException();

        public Task SetActiveEnvironmentAsync(DataverseEnvironment environment, bool allowInteraction) => throw new NotSupportedException();
    }
}
