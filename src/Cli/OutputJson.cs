namespace BraneNia.Cli
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::BraneNia.Connections.WhoAmIResult))]
    internal sealed partial class OutputJson : JsonSerializerContext
    {
    }
}
