/*
 * Writes the OpenAPI 3 document of a selection of custom APIs, one path each under the environment's Web
 * API root: an action as POST with its request parameters as the properties of a JSON body, a function as
 * GET with them as parameter aliases in the query, a table-bound API under its table's entity set (with
 * the row id in the path when it is bound to one row). The response properties make the JSON object it
 * answers, a lone Entity or EntityCollection property the answer itself; an API without them answers 204.
 * CustomApiSchemaComposer.Prepare merges the APIs' schema components into components/schemas and gives back
 * each API's schemas with their references renamed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BraneNia.CodeGen.CustomApi
{
  static class CustomApiOpenApiWriter
  {
    /// <summary>A name that goes into a path, a query or an operation id: letters, digits and underscores only.</summary>
    internal static string RequireName(string name) =>
      !string.IsNullOrEmpty(name) && name.All(character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
        ? name : throw new InvalidOperationException("Not a custom API or table name: '" + name + "'.");

    internal static JObject Write(Uri root, CustomApiOpenApiInput[] inputs, IReadOnlyDictionary<string, string> entitySets)
    {
      var components = new JObject();
      Dictionary<string, CustomApiSourceSchemas> schemas = CustomApiSchemaComposer.Prepare(inputs, components);
      var paths = new JObject();
      foreach (var input in inputs)
      {
        string name = input.Api.UniqueName;
        JObject api = input.Definition;
        CustomApiSourceSchemas source = schemas[name];
        JObject[] parameters = [.. (api["CustomAPIRequestParameters"] as JArray ?? []).OfType<JObject>()];
        bool function = (bool?)api["isfunction"] == true;
        var operation = new JObject { ["operationId"] = name, ["summary"] = (string)api["displayname"] ?? name };
        if ((string)api["description"] is { Length: > 0 } description)
          operation["description"] = description;
        var arguments = new JArray();
        int? binding = (int?)api["bindingtype"];
        string path = binding is 1 or 2 ? "/" + entitySets[(string)api["boundentitylogicalname"]] + (binding == 1 ? "({id})" : "") + "/Microsoft.Dynamics.CRM." + name : "/" + name;
        if (binding == 1)
          arguments.Add(new JObject { ["name"] = "id", ["in"] = "path", ["required"] = true, ["schema"] = new JObject { ["type"] = "string", ["format"] = "uuid" } });
        if (function)
        {
          path += "(" + string.Join(",", parameters.Select(parameter => (string)parameter["uniquename"] + "=@" + (string)parameter["uniquename"])) + ")";
          foreach (var parameter in parameters)
            arguments.Add(new JObject { ["name"] = "@" + (string)parameter["uniquename"], ["in"] = "query", ["required"] = (bool?)parameter["isoptional"] != true, ["schema"] = source.Inputs[(string)parameter["uniquename"]] });
        }
        else if (source?.Inputs.Count > 0)
        {
          var body = new JObject { ["type"] = "object", ["properties"] = JObject.FromObject(source.Inputs) };
          string[] required = [.. parameters.Where(parameter => (bool?)parameter["isoptional"] != true).Select(parameter => (string)parameter["uniquename"])];
          if (required.Length > 0)
            body["required"] = new JArray(required);
          operation["requestBody"] = new JObject { ["required"] = required.Length > 0, ["content"] = Json(body) };
        }
        if (arguments.Count > 0)
          operation["parameters"] = arguments;
        operation["responses"] = source?.Outputs.Count > 0
          ? new JObject { ["200"] = new JObject { ["description"] = "Success", ["content"] = Json(Response(api, source.Outputs)) } }
          : new JObject { ["204"] = new JObject { ["description"] = "Success" } };
        paths[path] = new JObject { [function ? "get" : "post"] = operation };
      }
      return new JObject
      {
        ["openapi"] = "3.0.3",
        ["info"] = new JObject { ["title"] = "Custom APIs of " + root.Host, ["version"] = "1.0" },
        ["servers"] = new JArray(new JObject { ["url"] = root.AbsoluteUri.TrimEnd('/') }),
        ["paths"] = paths,
        ["components"] = new JObject { ["schemas"] = components },
      };
    }

    static JObject Json(JObject schema) => new() { ["application/json"] = new JObject { ["schema"] = schema } };

    /// <summary>A lone Entity or EntityCollection response property is the answer itself (a collection as its "value"); else an object of the properties.</summary>
    static JObject Response(JObject api, Dictionary<string, JObject> outputs) =>
      (api["CustomAPIResponseProperties"] as JArray ?? []).OfType<JObject>().ToArray() is [{ } only] && (int?)only["type"] is 3 or 4
        ? (int?)only["type"] == 3 ? outputs[(string)only["uniquename"]] : new JObject { ["type"] = "object", ["properties"] = new JObject { ["value"] = outputs[(string)only["uniquename"]] } }
        : new JObject { ["type"] = "object", ["properties"] = JObject.FromObject(outputs) };
  }
}
