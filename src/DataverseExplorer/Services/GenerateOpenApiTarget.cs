/*
 * Immutable record of an API id, a cancellation token, a type name and an assembly name.
 */
using System;

namespace BraneNia.DataverseExplorer.Services
{
	internal sealed record GenerateOpenApiTarget(Guid ApiId, System.Threading.CancellationToken Token, string TypeName, string AssemblyName);
}
