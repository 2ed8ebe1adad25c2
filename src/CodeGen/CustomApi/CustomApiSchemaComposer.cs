/*
 * Merges several APIs' schemas into one components map. Components first take their requested
 * names. Any name that clashes with the destination, or differs between APIs, is then prefixed
 * with its API's unique name, and every $ref is rewritten to match. Prepare fills the destination
 * in place and returns each API's rewritten inputs and outputs. A separate helper checks that the
 * environment's organization URL has not changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.CodeGen.CustomApi
{
  static class CustomApiSchemaComposer
  {
    const string Prefix = "#/components/schemas/";
    /// <summary>
    /// An API with no source maps to null. A component that several APIs define with equal content
    /// is added only once.
    /// </summary>
    internal static Dictionary<string, CustomApiSourceSchemas> Prepare(CustomApiOpenApiInput[] inputs, JObject destination)
    {
      inputs = NormalizeNames(inputs);
      string[] operationIds = [.. inputs.Select(i => CustomApiOpenApiWriter.RequireName(i.Api.UniqueName))];
      if (operationIds.Distinct(StringComparer.Ordinal).Count() != operationIds.Length) throw new InvalidOperationException("Duplicate operation ID in the selected APIs.");
      JProperty[] source = [.. inputs.SelectMany(i => i.Source?.Components.Properties() ?? [])];
      // A name collides when the destination already holds it or when two APIs define it with
      // different content; identical definitions stay shared.
      var collisions = new HashSet<string>(source.GroupBy(p => p.Name, StringComparer.Ordinal).Where(g => destination.Property(g.Key) != null || g.Any(p => !JToken.DeepEquals(p.Value, g.First().Value))).Select(g => g.Key), StringComparer.Ordinal);
      bool expanded;
      // Repeats until nothing is added: a schema that refers to a colliding name will have its
      // $ref rewritten, so it can no longer be shared. Example: if Item collides and List refers
      // to Item, List joins the set.
      do
      {
        expanded = false;
        foreach (var property in source) if (References(property.Value).Any(collisions.Contains)) expanded |= collisions.Add(property.Name);
      } while (expanded);

      // Seeded with every existing name, so a renamed key never lands on another schema.
      var used = new HashSet<string>(source.Select(p => p.Name).Concat(destination.Properties().Select(p => p.Name)), StringComparer.Ordinal);
      var result = new Dictionary<string, CustomApiSourceSchemas>(StringComparer.Ordinal);
      foreach (var input in inputs)
      {
        string apiName = input.Api.UniqueName;
        if (input.Source == null) { result.Add(apiName, null); continue; }
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in input.Source.Components.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
        {
          string name = property.Name;
          if (collisions.Contains(name))
          {
            // Example: API A's colliding Item becomes A.Item, or A.Item_ if that is taken.
            name = apiName + "." + name;
            while (!used.Add(name)) name += "_";
          }
          names.Add(property.Name, name);
        }
        var schemas = new CustomApiSourceSchemas();
        foreach (var property in input.Source.Inputs) schemas.Inputs.Add(property.Key, Rewrite(property.Value, names));
        foreach (var property in input.Source.Outputs) schemas.Outputs.Add(property.Key, Rewrite(property.Value, names));
        foreach (var property in input.Source.Components.Properties())
        {
          var schema = Rewrite((JObject)property.Value, names);
          string name = names[property.Name];
          // A name already added by another API must match exactly, or the merge fails.
          if (destination[name] == null) destination[name] = schema;
          else if (!JToken.DeepEquals(destination[name], schema)) throw new InvalidOperationException("Conflicting schema: " + name);
        }
        result.Add(apiName, schemas);
      }
      return result;
    }

    /// <summary>
    /// When two different originals request the same name, both keep their originals; any other
    /// requested name already taken gets _2, _3 and so on. Example: x and y both request Item, so
    /// they stay x and y; z requesting x becomes x_2. Returns copies with every $ref rewritten.
    /// </summary>
    static CustomApiOpenApiInput[] NormalizeNames(CustomApiOpenApiInput[] inputs)
    {
      var discovered = inputs.Where(i => i.Source != null)
        .SelectMany(i => i.Source.Components.Properties().Select(p => (Original: p.Name, Requested: i.Source.ComponentNames.TryGetValue(p.Name, out string name) ? name : p.Name)));
      var collisions = new HashSet<string>(discovered.GroupBy(d => d.Requested, StringComparer.Ordinal)
        .Where(g => g.Select(d => d.Original).Distinct(StringComparer.Ordinal).Skip(1).Any()).Select(g => g.Key), StringComparer.Ordinal);
      var usedNames = new HashSet<string>(discovered.Where(d => collisions.Contains(d.Requested)).Select(d => d.Original), StringComparer.Ordinal);
      var finalNames = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var item in discovered.OrderBy(d => d.Original, StringComparer.Ordinal))
      {
        // Keyed by original name across all APIs, so a name seen in several APIs is decided once.
        if (finalNames.ContainsKey(item.Original)) continue;
        string final = collisions.Contains(item.Requested) ? item.Original : item.Requested;
        if (!collisions.Contains(item.Requested))
        {
          string basis = final;
          for (int suffix = 2; !usedNames.Add(final); suffix++) final = basis + "_" + suffix;
        }
        finalNames.Add(item.Original, final);
      }
      return [.. inputs.Select(input => {
        if (input.Source == null) return input;
        var source = new CustomApiSourceSchemas();
        foreach (var property in input.Source.Inputs) source.Inputs.Add(property.Key, Rewrite(property.Value, finalNames));
        foreach (var property in input.Source.Outputs) source.Outputs.Add(property.Key, Rewrite(property.Value, finalNames));
        foreach (var property in input.Source.Components.Properties()) source.Components[finalNames[property.Name]] = Rewrite((JObject)property.Value, finalNames);
        return input with { Source = source };
      })];
    }

    /// <summary>
    /// Edits a deep clone, leaving the given schema unchanged. Names are unescaped from JSON
    /// Pointer form (~1 to /, ~0 to ~) before lookup and escaped again after; names not in map keep
    /// their $ref.
    /// </summary>
    static JObject Rewrite(JObject schema, IReadOnlyDictionary<string, string> map)
    {
      var result = (JObject)schema.DeepClone();
      Visit(result, reference => { var value = (string)reference.Value; if (value?.StartsWith(Prefix, StringComparison.Ordinal) == true) { string name = value.Substring(Prefix.Length).Replace("~1", "/").Replace("~0", "~"); if (map.TryGetValue(name, out string replacement)) reference.Value = Prefix + replacement.Replace("~", "~0").Replace("/", "~1"); } });
      return result;
    }
    static IEnumerable<string> References(JToken schema)
    {
      var result = new List<string>();
      Visit(schema, reference => { var value = (string)reference.Value; if (value?.StartsWith(Prefix, StringComparison.Ordinal) == true) result.Add(value.Substring(Prefix.Length).Replace("~1", "/").Replace("~0", "~")); });
      return result;
    }
    /// <summary>
    /// Walks only subschema keywords. Any token that is not a JObject ends that branch.
    /// </summary>
    static void Visit(JToken token, Action<JProperty> reference)
    {
      if (token is not JObject schema) return;
      if (schema.Property("$ref") is { } named) reference(named);
      foreach (string name in new[] { "properties", "$defs", "patternProperties" })
        if (schema[name] is JObject values) foreach (var property in values.Properties()) Visit(property.Value, reference);
      foreach (string name in new[] { "items", "additionalProperties", "propertyNames", "not", "if", "then", "else" })
        Visit(schema[name], reference);
      foreach (string name in new[] { "allOf", "anyOf", "oneOf", "prefixItems" })
        if (schema[name] is JArray list) foreach (var item in list) Visit(item, reference);
    }
  }

  static class CustomApiEnvironment
  {
    /// <summary>
    /// Checks cancellation before and after fetching the URL. Throws when no environment is
    /// selected or when the organization part differs.
    /// </summary>
    internal static async Task<Uri> RequireAsync(BraneNia.WebApi.IWebApiService webApi, Uri expected, CancellationToken token)
    {
      token.ThrowIfCancellationRequested();
      Uri actual = await webApi.GetBaseUrlAsync().ConfigureAwait(false)
        ?? throw new InvalidOperationException("Select a Dataverse environment first.");
      token.ThrowIfCancellationRequested();
      if (!string.Equals(Organization(actual), Organization(expected), StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("The Dataverse environment changed. Start the operation again.");
      return actual;
    }
    static string Organization(Uri uri)
    {
      string text = uri.AbsoluteUri.TrimEnd('/');
      int index = text.IndexOf("/api/data/", StringComparison.OrdinalIgnoreCase);
      return index < 0 ? text : text.Substring(0, index);
    }
  }
}
