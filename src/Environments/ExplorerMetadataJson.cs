/*
 * Declares a source-generated System.Text.Json context so these explorer types serialize through
 * generated code.
 */
using System.Text.Json.Serialization;

namespace BraneNia.Environments;

// Only the array forms are registered, so collections must be passed as arrays; WhenWritingNull
// drops null properties but still writes empty strings and empty arrays.
[JsonSerializable(typeof(ExplorerTableMetadata))]
[JsonSerializable(typeof(ExplorerTable[]))]
[JsonSerializable(typeof(ExplorerSolution[]))]
[JsonSerializable(typeof(ExplorerTableChildren))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
#pragma warning disable CA1812 // JsonSerializerContext subclasses are instantiated by the System.Text.Json infrastructure
internal sealed partial class ExplorerMetadataJson : JsonSerializerContext
#pragma warning restore CA1812
{
}
