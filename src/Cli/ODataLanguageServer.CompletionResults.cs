/*
 * Declares the data records for completion, hover and signature-help replies. They hold no logic,
 * and their property names reach the client in camel case through the serializer context's naming
 * policy.
 */
namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer {
	internal sealed record CompletionDefaults(Range EditRange);
	internal sealed record CompletionItem(string Label, string Detail, int Kind, int InsertTextFormat, string FilterText, string[] CommitCharacters, CompletionData Data, TextEdit TextEdit);
	internal sealed record CompletionData(string BraneniaSymbol);
	public readonly record struct TextEdit(Range Range, string NewText);

	public sealed record HoverResult(Range Range, MarkupContent Contents);
	public sealed record MarkupContent(string Kind, string Value);
	public sealed record SignatureHelpResult(Signature[] Signatures, int ActiveSignature, int ActiveParameter);
	public sealed record Signature(string Label, SignatureParameter[] Parameters, int ActiveParameter);
}
