using System.Text.Json.Serialization;
using System.Xml.XPath;

namespace BraneNia.Environments
{
    [JsonSourceGenerationOptions(
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(ExplorerTableMetadata))]
    [JsonSerializable(typeof(ExplorerTable[]))]
    [JsonSerializable(typeof(ExplorerSolution[]))]
    [JsonSerializable(typeof(ExplorerTableChildren))]
    internal sealed partial class ExplorerMetadataJson : JsonSerializerContext
    {
    }
}
