/*
 * Turns a selection of an environment's custom APIs into one generated OpenAPI document.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.CodeGen.CustomApi
{
  internal interface ICustomApiOpenApiGenerator
  {
    Task<GeneratedClient> GenerateManyAsync(CustomApiOpenApiTarget[] targets, Uri environment, CancellationToken token);
  }
}
