namespace BraneNia.Cli
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::BraneNia.Cli.BackendRequest))]
    [JsonSerializable(typeof(global::BraneNia.Cli.BackendEvent))]
    internal sealed partial class BackendJson : JsonSerializerContext
    {
    }
}
