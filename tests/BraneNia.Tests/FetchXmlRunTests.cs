/*
 * Runs the `fetchxml run` command end to end through TestCli, with FetchXML files and parameter
 * files written into the CLI's home folder, and checks exit codes, standard output, error text and
 * written files. Argument errors are tested without any profile and give exit code 2. The other
 * command tests first add and select an app-only profile through AddProfileAsync, then cover JSON,
 * CSV and Markdown output, parameters from --param and --params-file, --expect-rows over paged
 * results and a very long query. The last test calls FetchXmlRunInput.ReadAsync directly to look
 * at the substituted XML.
 */
namespace BraneNia.Tests;

/// <summary>`branenia fetchxml run` with an app-only profile against the Dataverse stand-in (with-standin.sh).</summary>
public sealed class FetchXmlRunTests : IDisposable
{
    // Accounts with revenue of at least {{minimum}} in state {{state}}, by name, with their primary contact.
    private const string Query = """
        <fetch>
          <entity name="account">
            <attribute name="name" />
            <attribute name="revenue" />
            <order attribute="name" />
            <filter>
              <condition attribute="revenue" operator="ge" value="{{minimum}}" />
              <condition attribute="statecode" operator="eq" value="{{state}}" />
            </filter>
            <link-entity name="contact" from="contactid" to="primarycontactid" alias="c" link-type="outer">
              <attribute name="fullname" />
            </link-entity>
          </entity>
        </fetch>
        """;

    /// <summary>
    /// Expected CSV: the header follows the attribute order, puts the linked column under its alias
    /// prefix "c." and appends the primary key; rows end in CRLF, and a revenue containing commas
    /// is quoted.
    /// </summary>
    private const string Csv = "name,revenue,c.fullname,accountid\r\n"
        + "Contoso Ltd,\"$1,500,000.00\",Yvonne McKay,a1000000-0000-4000-8000-000000000001\r\n"
        + "Fabrikam Inc,\"$820,000.50\",Nancy Anderson,a1000000-0000-4000-8000-000000000002\r\n";

    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own TestCli and home
    /// folder, released in Dispose.
    /// </summary>
    private readonly TestCli cli = new();

    public void Dispose() => cli.Dispose();

    private Task<(int Code, string Output, string Error)> RunAsync(params string[] args) => cli.RunAsync(args);

    /// <summary>
    /// Writes the text under cli.Home, replacing any file of that name, and returns the full path
    /// for use as a command argument.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(cli.Home, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The profile must exist before `env use dev` can select it. The assert stops the test early
    /// if selection fails, and the returned path is the accounts query file.
    /// </summary>
    private async Task<string> AddProfileAsync()
    {
        await cli.AddAppProfileAsync("dev");
        Assert.Equal(0, (await RunAsync("env", "use", "dev")).Code);
        return Write("accounts.fetch", Query);
    }

    [Fact]
    public async Task MissingParameterAndMalformedFileExitTwoBeforeAnyCall()
    {
        var query = Write("q.fetch", Query);
        // Only minimum is supplied, so the error names the first missing placeholder, 'state'.
        var missing = await RunAsync("fetchxml", "run", query, "--param", "minimum=5");
        Assert.Equal((2, "Missing required FetchXML parameter 'state'."), (missing.Code, missing.Error.Trim()));
        // The <entity> element is never closed, so the XML parser rejects the file and the message
        // carries the line of the failure.
        var malformed = await RunAsync("fetchxml", "run", Write("bad.fetch", "<fetch><entity name=\"account\"></fetch>"));
        Assert.Equal(2, malformed.Code);
        Assert.StartsWith("FetchXML is invalid XML at line 1", malformed.Error);
        // No parameters are given here either, yet the error is about --output, so duplicate
        // options are reported before missing parameters.
        var twice = await RunAsync("fetchxml", "run", query, "--output", "csv", "--output", "json");
        Assert.Equal((2, "Specify --output once."), (twice.Code, twice.Error.Trim()));
    }

    [Fact]
    public async Task JsonWithTwoParams()
    {
        var query = await AddProfileAsync();
        // Both placeholders are filled from --param; the profile is also named explicitly with
        // --environment.
        var (code, output, error) = await RunAsync("fetchxml", "run", query, "--environment", "dev", "--param", "minimum=50000", "--param", "state=0");
        Assert.Equal((0, ""), (code, error));
        var rows = Newtonsoft.Json.Linq.JArray.Parse(output);
        // Rows come back in name order, as the <order> element asks.
        Assert.Equal(["Contoso Ltd", "Fabrikam Inc"], rows.Select(row => (string)row["name"]!));
        // Attributes of the linked entity are keyed by their alias prefix.
        Assert.Equal("Nancy Anderson", (string)rows[1]["c.fullname"]!);
        // In JSON the revenue is a plain number (820000.5), while the CSV and Markdown outputs
        // show it as formatted currency.
        Assert.Equal(820000.5m, (decimal)rows[1]["revenue"]!);
    }

    [Fact]
    public async Task CsvWithParamsFile()
    {
        var query = await AddProfileAsync();
        var parameters = Write("params.json", """{ "minimum": 1000000, "state": "0" }""");
        // --param overrides the same name from the params file: the file's minimum of 1000000
        // would drop the 820,000.50 row, but the expected CSV keeps both rows because
        // minimum=50000 wins.
        var (code, output, _) = await RunAsync("fetchxml", "run", query, "--params-file", parameters, "--param", "minimum=50000", "--output", "csv");
        Assert.Equal((0, Csv), (code, output));
    }

    [Fact]
    public async Task MarkdownToOutputFile()
    {
        var query = await AddProfileAsync();
        var file = Path.Combine(cli.Home, "out.md");
        // With --output-file, nothing goes to standard output. With minimum=1000000, only the
        // 1,500,000.00 row remains.
        var (code, output, _) = await RunAsync("fetchxml", "run", query, "--param", "minimum=1000000", "--param", "state=0", "--output", "markdown", "--output-file", file);
        Assert.Equal((0, ""), (code, output));
        // ReplaceLineEndings makes the comparison independent of the line endings the Markdown
        // writer used.
        Assert.Equal("| name | revenue | c.fullname | accountid |\n| --- | --- | --- | --- |\n"
            + "| Contoso Ltd | $1,500,000.00 | Yvonne McKay | a1000000-0000-4000-8000-000000000001 |\n", File.ReadAllText(file).ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task ExpectRowsOverTwoPages()
    {
        await AddProfileAsync();
        // count="3" limits each page to three rows, so the four contacts arrive over two pages.
        var query = Write("contacts.fetch", """<fetch count="3"><entity name="contact"><attribute name="fullname" /><order attribute="fullname" /></entity></fetch>""");
        var right = await RunAsync("fetchxml", "run", query, "--expect-rows", "4", "--output", "csv");
        // Four data rows plus the header give 5 lines; RemoveEmptyEntries drops the empty piece
        // after the final CRLF.
        Assert.Equal((0, 5), (right.Code, right.Output.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length));
        // A row-count mismatch exits with 1, which keeps it apart from the exit code 2 used for
        // argument errors.
        var wrong = await RunAsync("fetchxml", "run", query, "--expect-rows", "3");
        Assert.Equal((1, "Expected 3 FetchXML rows, but received 4."), (wrong.Code, wrong.Error.Trim()));
    }

    [Fact]
    public async Task LongQueryGoesThroughBatch()
    {
        await AddProfileAsync();
        // Builds 1000 non-matching values so the query text becomes very long; only the one
        // matching name must come back.
        var names = string.Concat(Enumerable.Range(0, 1000).Select(i => $"<value>Nobody {i}</value>"));
        var query = Write("long.fetch", $"""<fetch><entity name="contact"><attribute name="fullname" /><filter><condition attribute="fullname" operator="in"><value>Paul Cannon</value>{names}</condition></filter></entity></fetch>""");
        var (code, output, error) = await RunAsync("fetchxml", "run", query);
        Assert.Equal((0, ""), (code, error));
        Assert.Equal("Paul Cannon", (string)Newtonsoft.Json.Linq.JArray.Parse(output).Single()["fullname"]!);
    }

    [Fact]
    public async Task ParametersFillAttributesAndFragments()
    {
        // {{first:A &amp; B}} carries a default after the colon, used when no value is given. The
        // <param> element marks a spot to be filled with an XML fragment.
        var query = Write("p.fetch", """
            <fetch><entity name="contact"><filter>
              <condition attribute="lastname" operator="eq" value="{{last}}" />
              <condition attribute="firstname" operator="ne" value="{{first:A &amp; B}}" />
              <param name="extra"><condition attribute="statecode" operator="eq" value="0" /></param>
            </filter></entity></fetch>
            """);
        var parameters = Write("p.json", """{ "last": "x", "extra": "<condition attribute='emailaddress1' operator='not-null' />" }""");
        // The command-line value for 'last' overrides the "x" from the params file.
        var input = await BraneNia.Cli.FetchXml.FetchXmlRunInput.ReadAsync(query, parameters, ["last=O'Neil&Co"], CancellationToken.None);
        // Plain-text values are escaped for an XML attribute, so the apostrophe and ampersand
        // become entities.
        Assert.Contains("""value="O&apos;Neil&amp;Co" />""", input.Xml);
        // The default is inserted as written, already escaped, and is not escaped a second time.
        Assert.Contains("""value="A &amp; B" />""", input.Xml);
        Assert.Contains("""<condition attribute='emailaddress1' operator='not-null' />""", input.Xml);
        // The <param> wrapper is gone entirely once the fragment from the params file replaces it.
        Assert.DoesNotContain("param", input.Xml);
        // XML fragment parameters are accepted only from --params-file, not from --param.
        Assert.Equal("Supply XML parameter 'extra' in --params-file.", (await RunAsync("fetchxml", "run", query, "--param", "extra=<a/>")).Error.Trim());
        Assert.Equal("Unknown FetchXML parameter 'other'.", (await RunAsync("fetchxml", "run", query, "--param", "other=1")).Error.Trim());
    }
}
