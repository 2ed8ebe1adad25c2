/*
 * Identifies a custom API to target; UniqueName defaults to null.
 */
using System;

namespace BraneNia.CodeGen.CustomApi
{
  internal sealed record CustomApiOpenApiTarget(Guid ApiId, string TypeName, string AssemblyName, string UniqueName = null);
}
