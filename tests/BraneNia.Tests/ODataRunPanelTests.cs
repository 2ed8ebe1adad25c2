/*
 * Serializes a run response with the language server's System.Text.Json protocol context, then
 * reads it back with Newtonsoft as the Visual Studio run panel does, so the assertion fields have
 * to survive that exchange.
 */
using BraneNia.Cli;
using BraneNia.OData;

namespace BraneNia.Tests;

/// <summary>The server's run answers as the Visual Studio run panel reads them (Newtonsoft, by constructor parameter).</summary>
public sealed class ODataRunPanelTests
{
    [Fact]
    public void ReadsEachAssertionWithItsOperator()
    {
        var assertion = new ODataAssertionResult(2, false, null!, "200", "404", ODataAssertionErrorKind.None, ODataExpectedErrorKind.None, "status", "==");
        var response = new ODataRunResponse("404 Not Found", "", "", "", "", 404, 5, 0, null!, false, false, false, [assertion]);
        var json = System.Text.Json.JsonSerializer.Serialize(response, ODataLanguageServer.ProtocolJson.Default.ODataRunResponse);
        // Newtonsoft fills the response through its constructor parameters, so the JSON property
        // names must match those parameters.
        var read = Newtonsoft.Json.JsonConvert.DeserializeObject<ODataRunResponse>(json)!;
        Assert.Equal("Failed (line 3): status == — expected 200, actual 404\r\n",
            ODataResponseFormatter.AssertionDetails(new ODataResponse { Assertions = read.Assertions }));
    }
}
