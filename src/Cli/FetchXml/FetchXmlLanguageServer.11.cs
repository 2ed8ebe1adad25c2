using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Language.Xml;
using StreamJsonRpc;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(CommonErrorData))]
    [JsonSerializable(typeof(RequestId))]
    [JsonSerializable(typeof(InitializeResult))]
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(OpenDocument))]
    [JsonSerializable(typeof(ChangeDocument))]
    [JsonSerializable(typeof(CloseDocument))]
    [JsonSerializable(typeof(DiagnosticNotification))]
    [JsonSerializable(typeof(CompletionRequest))]
    [JsonSerializable(typeof(DocumentRequest))]
    [JsonSerializable(typeof(CompletionItem[]))]
    [JsonSerializable(typeof(EnvironmentSelection))]
    [JsonSerializable(typeof(RelationshipRequest))]
    [JsonSerializable(typeof(FetchXmlRelationshipChoice[]))]
    [JsonSerializable(typeof(FoldingRange[]))]
    [JsonSerializable(typeof(FormattingRequest))]
    [JsonSerializable(typeof(RangeFormattingRequest))]
    [JsonSerializable(typeof(TextEdit[]))]
    [JsonSerializable(typeof(HoverResult))]
    internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext
    {
    }
}
