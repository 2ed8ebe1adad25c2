using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneNia.Environments;

[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ExplorerTableMetadata))]
[JsonSerializable(typeof(ExplorerTable[]))]
[JsonSerializable(typeof(ExplorerSolution[]))]
[JsonSerializable(typeof(ExplorerTableChildren))]
internal sealed partial class ExplorerMetadataJson : JsonSerializerContext
{
}
