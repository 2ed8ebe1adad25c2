/*
 * Generates one OpenAPI 3 document for a selection of custom APIs. Each API's definition, with its
 * request parameters and response properties, is read through the Web API of the environment the
 * selection came from (and, for a table-bound API, its table's entity set). The schemas of the
 * parameters and properties, with one shared schema for each table that a row value names, become the
 * API's source schemas, and CustomApiOpenApiWriter writes the document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.CodeGen.CustomApi
{
  [Export(typeof(ICustomApiOpenApiGenerator))]
  internal sealed class CustomApiOpenApiGenerator : ICustomApiOpenApiGenerator
  {
    const string Definition = "customapis?$select=uniquename,displayname,description,bindingtype,boundentitylogicalname,isfunction" +
      "&$expand=CustomAPIRequestParameters($select=uniquename,description,type,isoptional,logicalentityname)," +
      "CustomAPIResponseProperties($select=uniquename,description,type,logicalentityname)&$filter=customapiid eq ";
    readonly IWebApiService _webApi;

    [ImportingConstructor]
    public CustomApiOpenApiGenerator(IWebApiService webApi) => _webApi = webApi;

    public async Task<GeneratedClient> GenerateManyAsync(CustomApiOpenApiTarget[] targets, Uri environment, CancellationToken token)
    {
      Uri root = await CustomApiEnvironment.RequireAsync(_webApi, environment, token).ConfigureAwait(false);
      var inputs = new List<CustomApiOpenApiInput>();
      var entitySets = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var target in targets)
      {
        JObject definition = await ReadOneAsync(root, Definition + target.ApiId.ToString("D"), token)
          ?? throw new InvalidOperationException("The custom API " + (target.UniqueName ?? target.ApiId.ToString()) + " no longer exists.");
        if ((int?)definition["bindingtype"] is 1 or 2 && (string)definition["boundentitylogicalname"] is { } table && !entitySets.ContainsKey(table))
          entitySets[table] = (string)(await ReadOneAsync(root, "EntityDefinitions?$select=EntitySetName&$filter=LogicalName eq '" + CustomApiOpenApiWriter.RequireName(table) + "'", token))?["EntitySetName"]
            ?? throw new InvalidOperationException("The table " + table + " does not exist.");
        inputs.Add(new CustomApiOpenApiInput(target with { UniqueName = (string)definition["uniquename"] }, Describe(definition), definition));
      }
      JObject document = CustomApiOpenApiWriter.Write(root, [.. inputs], entitySets);
      return new GeneratedClient("customapis.openapi.json", document.ToString(Formatting.Indented));
    }

    async Task<JObject> ReadOneAsync(Uri root, string query, CancellationToken token) =>
      (await _webApi.RetrieveMultipleAsync<JObject>(url: new Uri(root, query).AbsoluteUri, cancellationToken: token).ConfigureAwait(false)).Value.FirstOrDefault();

    /// <summary>The schemas of the API's request parameters and response properties; null when it has neither.</summary>
    static CustomApiSourceSchemas Describe(JObject definition)
    {
      var source = new CustomApiSourceSchemas();
      foreach (var parameter in (definition["CustomAPIRequestParameters"] as JArray ?? []).OfType<JObject>())
        source.Inputs[(string)parameter["uniquename"]] = Schema(parameter, source.Components);
      foreach (var property in (definition["CustomAPIResponseProperties"] as JArray ?? []).OfType<JObject>())
        source.Outputs[(string)property["uniquename"]] = Schema(property, source.Components);
      return source.Inputs.Count + source.Outputs.Count == 0 ? null : source;
    }

    /// <summary>
    /// The schema of one value by its type: 0 Boolean, 1 DateTime, 2 Decimal, 3 Entity, 4 EntityCollection,
    /// 5 EntityReference, 6 Float, 7 Integer, 8 Money, 9 Picklist, 10 String, 11 StringArray, 12 Guid. A row
    /// refers to the component of its table (crmbaseentity when any table will do), added on first use.
    /// </summary>
    static JObject Schema(JObject value, JObject components)
    {
      int? type = (int?)value["type"];
      JObject schema;
      if (type is 3 or 4 or 5)
      {
        string table = (string)value["logicalentityname"] is { Length: > 0 } name ? CustomApiOpenApiWriter.RequireName(name) : "crmbaseentity";
        components[table] ??= new JObject
        {
          ["type"] = "object",
          ["properties"] = new JObject { ["@odata.type"] = new JObject { ["type"] = "string", ["example"] = "Microsoft.Dynamics.CRM." + table } },
        };
        var row = new JObject { ["$ref"] = "#/components/schemas/" + table };
        schema = type == 4 ? new JObject { ["type"] = "array", ["items"] = row } : row;
      }
      else
        schema = type switch
        {
          0 => new JObject { ["type"] = "boolean" },
          1 => new JObject { ["type"] = "string", ["format"] = "date-time" },
          2 or 8 => new JObject { ["type"] = "number" },
          6 => new JObject { ["type"] = "number", ["format"] = "double" },
          7 or 9 => new JObject { ["type"] = "integer", ["format"] = "int32" },
          10 => new JObject { ["type"] = "string" },
          11 => new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" } },
          12 => new JObject { ["type"] = "string", ["format"] = "uuid" },
          _ => new JObject(),
        };
      if ((string)value["description"] is { Length: > 0 } description)
        schema["description"] = description;
      return schema;
    }
  }
}
