namespace BraneNia.Connections
{
    using System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::BraneNia.Connections.ProfileCatalog))]
    [JsonSerializable(typeof(global::BraneNia.Connections.EnvironmentProfile))]
    internal sealed partial class ProfileJson : JsonSerializerContext
    {
    }
}
