#pragma warning disable CA1861
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Language.Xml;

using StreamJsonRpc;
using StreamJsonRpc.Protocol;

using BraneNia.Cli;
using BraneNia.FetchXml;
using BraneNia.Helpers;
using BraneNia.Meta.Model;

using static System.Collections.Specialized.BitVector32;
using static BraneNia.FetchXml.FetchXmlQuery;

namespace BraneNia.Cli.FetchXml {
	internal sealed partial class FetchXmlLanguageServer
	{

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
		[JsonSerializable(typeof(int))]
		[JsonSerializable(typeof(CommonErrorData))]
		[JsonSerializable(typeof(RequestId))]
		[JsonSerializable(typeof(JsonElement))]
		internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext;
	}
}
