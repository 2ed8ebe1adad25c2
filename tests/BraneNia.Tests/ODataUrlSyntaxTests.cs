/*
 * Parses OData URLs into path segments, key arguments, query options and filter expressions, and
 * checks the spans and kinds it reports. A second test shows which messages broken URLs produce,
 * both from the parser and from the later validation pass.
 */
using BraneNia.Cli;

namespace BraneNia.Tests;

/// <summary>
/// Every span is checked by cutting it out of the URL text, so the tests pin exact offsets and not
/// only counts.
/// </summary>
public sealed class ODataUrlSyntaxTests
{
    /// <summary>
    /// Turns each span into the text it covers in the given URL, for comparison with plain string
    /// arrays.
    /// </summary>
    private static string[] Texts(string text, IEnumerable<UrlSpan> spans) => spans.Select(span => span.Slice(text).ToString()).ToArray();

    [Fact]
    public void ParsesSegmentsOptionsAndNestedGroups()
    {
        // The URL has a key literal with a doubled quote, a nested $expand group, a negative
        // number, a placeholder and a custom option whose value holds parentheses.
        const string url = "https://contoso.crm.example.test/api/data/v9.2/accounts(accountnumber='A''1')?$select=name,telephone1"
            + "&$expand=primarycontactid($select=fullname;$filter=statecode eq 0)&$filter=revenue gt -5 and name ne null&$top={{top}}&custom=a(b)c";
        var syntax = ODataUrlSyntax.Parse(url);
        Assert.Empty(syntax.Errors);
        // PathStart points just past the host, at the slash before "api".
        Assert.Equal("/api", url.Substring(syntax.PathStart, 4));
        Assert.Equal(["api", "data", "v9.2", "accounts"], Texts(url, syntax.Path.Select(segment => segment.Name)));
        // The argument span on the fourth segment includes its parentheses.
        Assert.Equal("(accountnumber='A''1')", syntax.Path[3].Arguments!.Value.Slice(url).ToString());
        Assert.Equal(ODataExpressionKind.NamedArgument, syntax.Path[3].ArgumentExpressions![0].Kind);
        Assert.Equal(["$select", "$expand", "$filter", "$top", "custom"], Texts(url, syntax.Query.Select(option => option.Name)));
        Assert.Equal([ODataOptionKind.Select, ODataOptionKind.Expand, ODataOptionKind.Filter, ODataOptionKind.Scalar, ODataOptionKind.Other],
            syntax.Query.Select(option => option.Kind));
        // The first item in the $expand projection carries a closed group holding its own $select
        // and $filter options.
        var group = syntax.Query[1].Projection![0].Group!;
        Assert.True(group.IsClosed);
        Assert.Equal(["$select", "$filter"], Texts(url, group.Options.Select(option => option.Name)));
        // For "revenue gt -5 and name ne null" the root is the "and". Its left side is "revenue gt
        // -5", and that side's right operand, -5, is a literal.
        var filter = syntax.Query[2].Expressions![0];
        Assert.Equal("and", filter.Head.Slice(url).ToString());
        Assert.Equal(ODataExpressionKind.Literal, filter.Left!.Right!.Kind);
        Assert.Equal(ODataExpressionKind.Placeholder, syntax.Query[3].Expressions![0].Kind);
        // A custom option keeps its raw value as a span, so "a(b)c" comes back whole.
        Assert.Equal("a(b)c", syntax.Query[4].Value!.Value.Slice(url).ToString());
        // A URL that parses without errors also passes validation.
        Assert.Null(ODataUrlValidation.FindError(url, syntax));
    }

    [Fact]
    public void ReportsBrokenUrls()
    {
        static string[] Errors(string url) => ODataUrlSyntax.Parse(url).Errors.Select(error => error.Message).ToArray();
        Assert.Equal(["Missing closing parenthesis in the OData URL."], Errors("/accounts?$expand=primarycontactid($select=fullname"));
        // A "?" inside the open group does not end it, so the error is still the missing
        // parenthesis.
        Assert.Equal(["Missing closing parenthesis in the OData URL."], Errors("/accounts?$expand=primarycontactid($select=fullname?x"));
        Assert.Equal(["Unterminated literal or placeholder in the OData URL."], Errors("/accounts?$filter=name eq 'x"));
        Assert.Equal(["Expected an expression after this operator."], Errors("/accounts?$filter=name eq"));
        // "%24top" is the percent-encoded form of "$top", and validation reports the two as the
        // same option given twice.
        const string twice = "/accounts?$top=1&%24top=2";
        Assert.Equal("The query option '$top' is specified more than once.", ODataUrlValidation.FindError(twice, ODataUrlSyntax.Parse(twice))?.Message);
    }
}
