/*
 * Tests the OData request-document model in memory: parsing ODataSample text into requests,
 * variable resolution against an odata-client.env.json file, diagnostics, completion, rename,
 * assertion comparisons, inspection and target formatting. The Parse helper writes the environment
 * file into a temporary folder, finds it from a path one folder deeper, copies the "dev"
 * variables, deletes the folder and then attaches the variables to the parsed document. Most
 * expectations are exact line, column and offset numbers in ODataSample, so any edit to that
 * sample means re-deriving those numbers.
 */
using BraneNia.Cli;
using BraneNia.OData;

namespace BraneNia.Tests;

public sealed class ODataDocumentTests
{
    /// <summary>
    /// The "nested" folder is never created and the environment file sits in its parent, so
    /// FindNearest has to look upward from the file's folder to find it.
    /// </summary>
    private static ODataDocument Parse(string text, out Dictionary<string, string> environment)
    {
        var folder = Directory.CreateTempSubdirectory("branenia-odata-").FullName;
        File.WriteAllText(Path.Combine(folder, "odata-client.env.json"), ODataSample.Environment);
        var path = Path.Combine(folder, "nested", "sample.odata");
        // The variables are copied into a new Dictionary, so deleting the folder on the next line
        // does not affect them.
        environment = new(ODataEnvironmentVariables.Parse(File.ReadAllText(ODataEnvironmentFile.FindNearest(path)), "dev").Variables);
        Directory.Delete(folder, true);
        var document = ODataDocument.Parse(text);
        document.SetEnvironmentVariables(environment);
        return document;
    }

    [Fact]
    public void ParsesRequestsWithTheirLinesTargetsAndBodies()
    {
        var document = ODataDocument.Parse(ODataSample.Text);
        var requests = document.Requests;
        // The tuples are (StartLine, Line, EndLine). Each request ends on the line where the next
        // one starts; for example, the first runs 3 to 10, with its request line at 7 after the
        // title and directives.
        Assert.Equal([(3, 7, 10), (10, 13, 19), (19, 20, 30), (30, 32, 34), (34, 36, 37)], requests.Select(request => (request.StartLine, request.Line, request.EndLine)));
        Assert.Equal(["GET", "GET", "POST", "GET", "FETCH"], requests.Select(request => request.Method));
        // A request without @name has an empty RequestName.
        Assert.Equal(["accounts", "contacts", "", "accounts", ""], requests.Select(request => request.RequestName));
        Assert.Equal("List accounts", requests[0].Name);
        Assert.Equal(ODataSample.LongTarget, requests[0].Target);
        Assert.Equal(["status == 200", "body.$.value[0].name != null"], requests[0].Assertions.Select(assertion => assertion.Expression));
        Assert.Equal(new KeyValuePair<string, string>("Accept", "application/json"), Assert.Single(requests[0].Headers));
        Assert.Null(requests[0].BodyStartLine);
        // Guard keeps the @if expression as written, with placeholders unexpanded.
        Assert.Equal("{{accounts.response.body.$.value[0].accountid}} != null", requests[1].Guard);
        // A target spread over several lines is joined into one string, and its placeholders stay
        // unexpanded.
        Assert.Equal("/contacts?$select=fullname,emailaddress1&$filter=_parentcustomerid_value eq {{accounts.response.body.$.value[0].accountid}} and statecode eq 0&$orderby=fullname asc",
            requests[1].Target);
        Assert.Equal(23, requests[2].BodyStartLine);
        // The body keeps its blank line and its placeholders exactly as written.
        Assert.Equal("{\n\n  \"name\": \"Copy of {{accounts.response.body.$.value[0].name}}\",\n  \"description\": \"{{note}}\",\n"
            + "  \"telephone1\": {{accounts.response.body.$.value[0].telephone1}}\n}", requests[2].Body);
        Assert.All(requests.Take(4), request => Assert.Null(request.Error));
        // The last request uses FETCH, which is not an accepted method, so it carries a parse
        // error instead of a target.
        Assert.StartsWith("Expected a request line", requests[4].Error);
        Assert.Same(requests[1], document.FindRequestAtLine(16));
    }

    [Fact]
    public void ReportsTargetsWithTheirParts()
    {
        var targets = new List<(int Line, string Method, ODataTargetPart[] Parts)>();
        // The callback fires once for each request that has a target, so the erroring FETCH
        // request adds nothing and four lines remain.
        ODataDocument.Parse(ODataSample.Text, targetApi: (line, method, _, parts) => targets.Add((line, method, parts)));
        Assert.Equal([7, 13, 20, 32], targets.Select(target => target.Line));
        var contacts = targets[1].Parts;
        // Offsets index the joined target. "/contacts" is 9 characters, so the next part starts at
        // 9. "?$select=fullname,emailaddress1" is 31 characters, so the part after it starts at
        // 40. The columns show each line's indentation.
        Assert.Equal([(13, 4, 0), (14, 4, 9), (15, 4, 40), (16, 8, 124), (17, 4, 142)], contacts.Select(part => (part.Line, part.Column, part.Offset)));
    }

    [Fact]
    public void ScansARequestLineWithoutATarget()
    {
        // A request line with no target still scans into method and version spans.
        var spans = ODataSyntax.Scan("GET HTTP/1.1");
        Assert.Equal([ODataSyntaxKind.HttpMethod, ODataSyntaxKind.HttpVersion], spans.Select(span => span.Kind));
    }

    [Fact]
    public void ResolvesDocumentAndEnvironmentVariables()
    {
        var document = Parse(ODataSample.Text, out var environment);
        Assert.Equal(new Dictionary<string, string> { ["top"] = "5", ["city"] = "Seattle" }, environment);
        // Document variables come back in declaration order.
        Assert.Equal(["filterCity", "note"], document.Variables.Keys);
        // Variables are stored unexpanded; EffectiveVariables merges the environment, which is
        // where 'top' comes from.
        Assert.Equal("address1_city eq '{{city}}'", document.EffectiveVariables["filterCity"]);
        Assert.Equal("5", document.EffectiveVariables["top"]);
        // Expansion follows nested references ({{filterCity}} to {{city}} to Seattle) but leaves
        // the dynamic {{$guid}} untouched.
        Assert.Equal("address1_city eq 'Seattle' and {{$guid}}", document.ExpandForInspection("{{filterCity}} and {{$guid}}"));
        Assert.Equal(["$guid"], document.GetDynamicDependencies("note", CancellationToken.None));
        // A misspelled, undefined name throws instead of expanding to empty.
        Assert.Throws<ODataUndefinedVariableException>(() => document.ExpandForInspection("{{tpo}}"));
    }

    [Fact]
    public void DiagnosesReferencesNamesAndParseErrors()
    {
        Parse(ODataSample.Text, out var environment);
        // Replacement suggests the nearest known name ('tpo' becomes 'top', 'acounts' becomes
        // 'accounts') and is null when there is nothing to suggest.
        var diagnostics = ODataDiagnostics.Analyze(ODataSample.Text, environment);
        Assert.Equal([
                ("Duplicate request name 'accounts'. Choose a unique name.", null),
                ("Unknown variable 'tpo'.", "top"),
                ("Unknown named request 'acounts'.", "accounts"),
                ("Unsupported body selector in 'contacts.response.body.value'. Use .body.$ followed by properties or array indexes.", null),
                ("Write the request name after @name: letters, digits, or underscores, starting with a letter or underscore.", null),
                ("Expected a request line 'METHOD target [HTTP/version]' with GET, POST, PUT, PATCH, DELETE, HEAD or OPTIONS.", null),
            ],
            diagnostics.Select(diagnostic => (diagnostic.Message, diagnostic.Replacement)));
        // Start and Length cover only the name inside the braces.
        Assert.Equal("tpo", ODataSample.Text.Substring(diagnostics[1].Start, diagnostics[1].Length));
        // The numeric value 5 makes the environment invalid. That error is passed to Analyze and
        // becomes its only diagnostic.
        var invalid = ODataEnvironmentVariables.Parse("{\"Dev\": {\"top\": 5}}", "Dev").Error;
        Assert.Equal("Invalid odata-client.env.json: Environment variable values must be JSON strings.",
            ODataDiagnostics.Analyze("GET /accounts", null, invalid).Single().Message);
    }

    [Fact]
    public void CompletesVariablesAndResponseMembers()
    {
        var document = Parse(ODataSample.Text, out _);
        const string line = "  \"x\": {{contacts.response.b";
        // The span covers only the partial word "b" (start at line.Length - 1, length 1), and the
        // qualifier is the dotted text before it back to "{{".
        Assert.True(ODataCompletion.TryGetSpan(line, line.Length, out var start, out var length, out var qualifier));
        Assert.Equal((line.Length - 1, 1, "contacts.response."), (start, length, qualifier));
        // Members after a request's "response." are limited to body and headers.
        Assert.Equal(["body", "headers"], ODataCompletion.GetItems(document, qualifier).Select(item => item.Text));
        // An empty qualifier offers document variables, environment variables, $guid and named
        // requests. Text declares 'accounts' twice and it is absent here, while the Unique sample
        // below does offer it.
        Assert.Equal(["filterCity", "note", "top", "city", "$guid", "contacts"], ODataCompletion.GetItems(document, "").Select(item => item.Text));
        Assert.Contains("accounts", ODataCompletion.GetItems(Parse(ODataSample.Unique, out _), "").Select(item => item.Text));
    }

    [Fact]
    public void RenamesRequestsAndVariables()
    {
        Assert.Null(ODataRename.Find(ODataSample.Text, 4, 10));
        // Occurrences list the @name declaration first, then each reference inside placeholders.
        var request = ODataRename.Find(ODataSample.Unique, 25, 22)!;
        Assert.Equal([(4, 8, true), (12, 8, false), (15, 42, false), (25, 21, false), (27, 18, false)],
            request.Occurrences.Select(occurrence => (occurrence.Line, occurrence.Column, occurrence.IsDeclaration)));
        // Validate returns a message for a name that clashes with another request, and null when
        // the name is acceptable.
        Assert.Equal("'contacts' is already used by another named request.", request.Validate("contacts"));
        Assert.Null(request.Validate("firstAccounts"));
        var variable = ODataRename.Find(ODataSample.Unique, 1, 2)!;
        Assert.Equal([(1, 1), (26, 20)], variable.Occurrences.Select(occurrence => (occurrence.Line, occurrence.Column)));
    }

    [Fact]
    public void ParsesAndEvaluatesAssertionComparisons()
    {
        var status = ODataAssertionComparison.Parse("status == 200");
        Assert.Equal(("status", "==", "200"), (status.Left, status.Operator, status.Right));
        // The "==" inside the quoted bracket key is skipped, so the top-level "!=" is the
        // operator.
        Assert.Equal("!=", ODataAssertionComparison.Parse("body.$.value[0]['a==b'] != {{accounts.response.body.$.x}}").Operator);
        // Only certain left operands are accepted; a headers path and an array literal on the
        // right both fail with FormatException.
        Assert.Throws<FormatException>(() => ODataAssertionComparison.Parse("headers.x == 1"));
        Assert.Throws<FormatException>(() => ODataAssertionComparison.Parse("status == [1]"));
        // The local helper resolves operand "a" to actual and "e" to expected, then compares the
        // two scalars.
        bool Compare(string actual, string op, string expected) => ODataGuardComparison.Evaluate(new("a", op, "e"),
            operand => ODataGuardComparison.Scalar(operand == "a" ? actual : expected));
        // Numbers compare by value, so 1.50e1 equals 15.
        Assert.True(Compare("1.50e1", "==", "15"));
        // A JSON string "15" is not equal to the number 15.
        Assert.True(Compare("\"15\"", "!=", "15"));
        // null equals null, so "!=" is false.
        Assert.False(Compare("null", "!=", "null"));
    }

    [Fact]
    public void InspectsVariables()
    {
        var document = Parse(ODataSample.Text, out _);
        // The resolver returns nothing and the callback ignores updates; .Result blocks until the
        // inspection finishes.
        var inspection = ODataInspector.InspectAsync(document, "filterCity", "Dev", _ => null, _ => { }, CancellationToken.None).Result;
        Assert.Equal(("Document variable filterCity", "address1_city eq 'Seattle'"), (inspection.Source, inspection.Preview));
        // An unknown name yields a non-value inspection instead of an exception.
        Assert.False(ODataInspector.InspectAsync(document, "tpo", "Dev", _ => null, _ => { }, CancellationToken.None).Result.IsValue);
    }

    [Fact]
    public void FormatsLongTargetsThatParseBack()
    {
        // The long target is broken onto lines: each query option starts with ? or &, the $expand
        // options go inside the parentheses, and each $filter "and" clause gets its own line.
        var output = ODataQueryFormatter.Format(ODataSample.LongTarget, ODataUrlSyntax.Parse(ODataSample.LongTarget), "", "    ", 4, "\n", 4);
        Assert.Equal("""
            /api/data/v9.2/accounts
                ?$select=name,accountnumber,telephone1,emailaddress1,address1_city
                &$expand=primarycontactid(
                    $select=fullname,emailaddress1;
                    $filter=statecode eq 0
                )
                &$filter=statecode eq 0
                    and revenue gt 1000000
                    and name ne null
                    and address1_city eq 'Seattle'
                    and (telephone1 ne null or fax ne null)
                &$top={{top}}
            """, output);
        // Parsing the formatted multi-line request gives back the original single-line target, so
        // formatting keeps its meaning.
        Assert.Equal(ODataSample.LongTarget, ODataDocument.Parse("GET " + output).Requests.Single().Target);
    }
}
