/*
 * Launches the built branenia executable from the test output directory as an LSP server over its
 * standard input and output, with an app profile that TestCli adds. Then it opens the Broken
 * sample, waits for the full set of diagnostics including metadata findings, asks for the
 * account-to-contact routes, and ends the session with shutdown and exit, expecting exit code 0.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace BraneNia.Tests;

/// <summary>
/// The program itself, `branenia fetchxml lsp --stdio`, driven by an LSP client over its standard I/O, with an app-only profile
/// against the Dataverse stand-in (with-standin.sh).
/// </summary>
public sealed class FetchXmlLspProgramTests
{
    [Fact]
    public async Task ServesTheBrokenSampleWithMetadataFromTheStandin()
    {
        using var cli = new TestCli();
        // Adds the profile named app that the setEnvironment notification below selects.
        await cli.AddAppProfileAsync("app");

        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "branenia"), "fetchxml lsp --stdio")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var published = Channel.CreateUnbounded<string>();
        // The client writes to the process's standard input and reads its standard output.
        using var client = new JsonRpc(new HeaderDelimitedMessageHandler(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, new JsonMessageFormatter()));
        // Each publication is flattened at once into its comma-joined codes, so the channel
        // carries plain strings.
        client.AddLocalRpcMethod("textDocument/publishDiagnostics", new Action<JToken>(notification =>
            published.Writer.TryWrite(string.Join(",", notification["diagnostics"]!.Select(diagnostic => (string)diagnostic["code"]!)))));
        client.StartListening();

        await client.InvokeWithParameterObjectAsync<JToken>("initialize", new { capabilities = new { } }, stop.Token);
        await client.NotifyWithParameterObjectAsync("branenia/fetchxml/setEnvironment", new { name = "app", organizationUrl = "https://contoso.crm.example.test/" });
        await client.NotifyWithParameterObjectAsync("textDocument/didOpen", new { textDocument = new { uri = "file:///broken.fetch", version = 1, text = FetchXmlLanguageServerTests.Broken } });
        // Skips partial publications until all nine codes are present; the 60-second token ends
        // the wait if they never are.
        while (await published.Reader.ReadAsync(stop.Token) != "FX009,FX004,FX003,FX009,FX007,FX006,FX102,FX103,FX101")
        {
        }
        var routes = await client.InvokeWithParameterObjectAsync<JToken>("branenia/fetchxml/relationships", new { parent = "account", linked = "contact" }, stop.Token);
        // At least one route must be the one-to-many link from contact's parentcustomerid to
        // accountid.
        Assert.Contains(routes, route => (string)route["link"]!["from"]! == "parentcustomerid" && (string)route["link"]!["to"]! == "accountid");
        await client.InvokeWithParameterObjectAsync<JToken>("shutdown", null, stop.Token);
        await client.NotifyAsync("exit");
        // After an orderly shutdown and exit, the process must end by itself with exit code 0.
        await process.WaitForExitAsync(stop.Token);
        Assert.Equal(0, process.ExitCode);
    }
}
