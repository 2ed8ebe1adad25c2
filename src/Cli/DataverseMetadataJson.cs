namespace BraneNia.Cli {
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(ExplorerTableMetadataReader.TableMetadata))]
    internal sealed partial class DataverseMetadataJson : JsonSerializerContext
    {
    }
}
