/*
 * Declares the JSON message records for the language server and a source-generated
 * System.Text.Json context listing every type it reads or writes, so names are camelCase, matched
 * case-insensitively, and null properties are left out when written.
 */
namespace BraneNia.Cli.FetchXml;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using BraneNia.Credentials.Services;
using BraneNia.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    /// <summary>
    /// Carries only the document URI and serves as the inner object of DocumentRequest.
    /// </summary>
    internal sealed record DocumentIdentifier(string Uri);

    /// <summary>
    /// Under the camelCase policy this maps to a payload shaped as textDocument holding a uri.
    /// </summary>
    internal sealed record DocumentRequest(DocumentIdentifier TextDocument);

    /// <summary>
    /// Either value may be null, and a null one is dropped on write because the context ignores
    /// nulls.
    /// </summary>
    internal sealed record EnvironmentSelection(string? Name, string? OrganizationUrl);

    /// <summary>
    /// Version defaults to null, so a notification built without it is sent with no version
    /// property at all.
    /// </summary>
    internal sealed record DiagnosticNotification(string Uri, Diagnostic[] Diagnostics, int? Version = null);

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(InitializeResult))]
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
    [JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
    [JsonSerializable(typeof(StreamJsonRpc.RequestId))]
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(int))]
    internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext;
}
