/*
 * Tests the custom API OpenAPI code in two steps. The first calls CustomApiSchemaComposer.Prepare
 * directly on hand-made component and parameter schemas and checks how their names are merged into
 * one components object. The second runs CustomApiOpenApiGenerator over a fake Web API serving
 * custom API rows and table metadata, and checks the paths, request bodies, responses and shared
 * schemas of the one document it writes.
 */
using BraneNia.CodeGen.CustomApi;
using BraneNia.WebApi;
using BraneNia.WebApi.Methods;
using Newtonsoft.Json.Linq;

namespace BraneNia.Tests;

/// <summary>The Visual Studio side's custom API OpenAPI generation (CodeGen/CustomApi, linked from the VS files).</summary>
public sealed class CustomApiOpenApiTests
{
    /// <summary>
    /// Prefix of every local $ref to a component schema.
    /// </summary>
    private const string Schemas = "#/components/schemas/";

    [Fact]
    public void PrepareRenamesCollidingComponentsAndSharesEqualOnes()
    {
        var first = new CustomApiSourceSchemas();
        first.Components["Item"] = new JObject { ["type"] = "string" };
        first.Components["List"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["$ref"] = Schemas + "Item" } };
        first.Components["Flag"] = new JObject { ["type"] = "boolean" };
        first.Inputs["rows"] = new JObject { ["$ref"] = Schemas + "List" };
        var second = new CustomApiSourceSchemas();
        second.Components["Item"] = new JObject { ["type"] = "integer" };
        second.Components["Flag"] = new JObject { ["type"] = "boolean" };
        second.Outputs["item"] = new JObject { ["$ref"] = Schemas + "Item" };
        var destination = new JObject();

        // Each target carries the unique name used to prefix moved components; a_Empty brings no
        // schemas.
        var prepared = CustomApiSchemaComposer.Prepare(
        [
            new(new CustomApiOpenApiTarget(Guid.NewGuid(), null!, null!, "a_First"), first, null!),
            new(new CustomApiOpenApiTarget(Guid.NewGuid(), null!, null!, "a_Second"), second, null!),
            new(new CustomApiOpenApiTarget(Guid.NewGuid(), null!, null!, "a_Empty"), null!, null!),
        ], destination);

        // Flag is equal in both sources and stays once under its own name, while both Items,
        // string and integer, and List end up under their API's name; ordinal order puts Flag
        // first, since F is 0x46 and a is 0x61.
        Assert.Equal(["Flag", "a_First.Item", "a_First.List", "a_Second.Item"], destination.Properties().Select(p => p.Name).Order(StringComparer.Ordinal));
        // References inside a moved component follow the rename as well.
        Assert.Equal(Schemas + "a_First.Item", (string?)destination["a_First.List"]!["items"]!["$ref"]);
        Assert.Equal(Schemas + "a_First.List", (string?)prepared["a_First"].Inputs["rows"]["$ref"]);
        Assert.Equal(Schemas + "a_Second.Item", (string?)prepared["a_Second"].Outputs["item"]["$ref"]);
        // A target with no schemas gets a null entry under its name.
        Assert.Null(prepared["a_Empty"]);
        // A unique name holding a hyphen is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => CustomApiSchemaComposer.Prepare(
            [new(new CustomApiOpenApiTarget(Guid.NewGuid(), null!, null!, "a-b"), null!, null!)], new JObject()));
    }

    [Fact]
    public async Task WritesOneOperationPerApiWithSharedTableSchemas()
    {
        Guid action = Guid.NewGuid(), function = Guid.NewGuid();
        // Rows are keyed by text the query URL must contain: the two custom APIs by their ids in D
        // form, the account metadata by its filter.
        var webApi = new FakeWebApi
        {
            [action.ToString("D")] = new JObject
            {
                ["uniquename"] = "a_Score", ["displayname"] = "Score", ["bindingtype"] = 0, ["isfunction"] = false,
                ["CustomAPIRequestParameters"] = new JArray(
                    new JObject { ["uniquename"] = "Text", ["type"] = 10, ["isoptional"] = false },
                    new JObject { ["uniquename"] = "Owner", ["type"] = 5, ["isoptional"] = true, ["logicalentityname"] = "account" }),
                ["CustomAPIResponseProperties"] = new JArray(new JObject { ["uniquename"] = "Score", ["type"] = 7, ["description"] = "0 to 100" }),
            },
            [function.ToString("D")] = new JObject
            {
                ["uniquename"] = "a_Related", ["bindingtype"] = 1, ["boundentitylogicalname"] = "account", ["isfunction"] = true,
                ["CustomAPIRequestParameters"] = new JArray(),
                ["CustomAPIResponseProperties"] = new JArray(new JObject { ["uniquename"] = "Rows", ["type"] = 4, ["logicalentityname"] = "account" }),
            },
            ["LogicalName eq 'account'"] = new JObject { ["EntitySetName"] = "accounts" },
        };
        var generator = new CustomApiOpenApiGenerator(webApi);

        var client = await generator.GenerateManyAsync(
            [new(action, "Scoring", "Plugins", "a_Score"), new(function, "Related", "Plugins", "a_Related")],
            new Uri("https://contoso.crm.example.test/api/data/v9.2/"), CancellationToken.None);

        var document = JObject.Parse(client.Content);
        Assert.Equal("customapis.openapi.json", client.FileName);
        Assert.Equal("https://contoso.crm.example.test/api/data/v9.2", (string?)document["servers"]![0]!["url"]);
        // a_Score is unbound (bindingtype 0) and not a function, so it is a POST at /a_Score.
        var post = document["paths"]!["/a_Score"]!["post"]!;
        var body = post["requestBody"]!["content"]!["application/json"]!["schema"]!;
        // Only Text has isoptional false, so it alone is required.
        Assert.Equal(["Text"], body["required"]!.Values<string>());
        // Owner, type 5 with logicalentityname account, refers to the shared account schema.
        Assert.Equal(Schemas + "account", (string?)body["properties"]!["Owner"]!["$ref"]);
        // Score's type 7 is written as integer.
        Assert.Equal("integer", (string?)post["responses"]!["200"]!["content"]!["application/json"]!["schema"]!["properties"]!["Score"]!["type"]);
        // a_Related is a function bound (bindingtype 1) to account, so it is a GET on one row of
        // accounts, the set name from the metadata row, with the key as the id parameter.
        var get = document["paths"]!["/accounts({id})/Microsoft.Dynamics.CRM.a_Related()"]!["get"]!;
        Assert.Equal("id", (string?)get["parameters"]![0]!["name"]);
        // Rows, type 4 for account, becomes a value array of account references.
        Assert.Equal(Schemas + "account", (string?)get["responses"]!["200"]!["content"]!["application/json"]!["schema"]!["properties"]!["value"]!["items"]!["$ref"]);
        // Both APIs use account, yet the components hold one schema for it and nothing else.
        Assert.Equal(["account"], ((JObject)document["components"]!["schemas"]!).Properties().Select(p => p.Name));
        // Every query was made under the base URL passed to GenerateManyAsync.
        Assert.All(webApi.Urls, url => Assert.StartsWith("https://contoso.crm.example.test/api/data/v9.2/", url));
    }

    /// <summary>Answers each query with the row whose key the URL holds.</summary>
    private sealed class FakeWebApi : Dictionary<string, JObject>, IWebApiService
    {
        /// <summary>
        /// Each URL queried, in order.
        /// </summary>
        public List<string> Urls { get; } = [];

        public Task<Uri> GetBaseUrlAsync() => Task.FromResult(new Uri("https://contoso.crm.example.test/api/data/v9.2/"));

        public Task<ODataQueryResponse<T>> RetrieveMultipleAsync<T>(string url, CancellationToken cancellationToken)
        {
            Urls.Add(url);
            // Returns every row whose key appears in the unescaped URL, so a key with spaces and
            // quotes still matches a percent-encoded query; the cast throws unless T is JObject or
            // one of its base types.
            var rows = this.Where(pair => Uri.UnescapeDataString(url).Contains(pair.Key)).Select(pair => (T)(object)pair.Value).ToArray();
            return Task.FromResult(new ODataQueryResponse<T>(rows, null!));
        }
    }
}
