/*
 * One custom API as the OpenAPI document takes it: the API, its definition as the Web API returned it
 * (with its request parameters and response properties), and the JSON schemas of those parameters
 * (Inputs) and properties (Outputs) by unique name, with the named schemas they refer to (Components,
 * as "#/components/schemas/<name>") and any other name a component asks for in the document
 * (ComponentNames). Source is null when the API has neither parameters nor properties.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BraneNia.CodeGen.CustomApi
{
  internal sealed record CustomApiOpenApiInput(CustomApiOpenApiTarget Api, CustomApiSourceSchemas Source, JObject Definition);

  internal sealed class CustomApiSourceSchemas
  {
    public Dictionary<string, JObject> Inputs { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, JObject> Outputs { get; } = new(StringComparer.Ordinal);
    public JObject Components { get; } = new();
    public Dictionary<string, string> ComponentNames { get; } = new(StringComparer.Ordinal);
  }
}
