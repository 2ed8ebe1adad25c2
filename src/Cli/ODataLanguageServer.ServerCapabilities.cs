/*
 * Wire records for the initialize reply, sent with camelCase names. RenameProvider is typed as
 * object so it can carry either a plain true or RenameOptions.
 */
namespace BraneNia.Cli;

/// <summary>
/// Language Server Protocol (LSP) implementation for OData queries.
/// </summary>
internal sealed partial class ODataLanguageServer
{
	// ===== LSP request/response types =====

	public sealed record InitializeResult(ServerCapabilities Capabilities, ServerInfo ServerInfo);

	public sealed record ServerInfo(string Name);

	public sealed record ServerCapabilities(
		string PositionEncoding,
		TextDocumentSync TextDocumentSync,
		bool DocumentFormattingProvider,
		object RenameProvider,
		bool HoverProvider,
		TriggerOptions SignatureHelpProvider,
		CodeActionOptions CodeActionProvider,
		bool FoldingRangeProvider,
		bool DocumentSymbolProvider,
		TriggerOptions CompletionProvider);

	/// <summary>
	/// A Change of 1 means full-document sync in LSP.
	/// </summary>
	public sealed record TextDocumentSync(bool OpenClose, int Change);

	/// <summary>
	/// Sent instead of true when the client supports prepareRename, so it calls prepareRename
	/// before rename.
	/// </summary>
	public sealed record RenameOptions(bool PrepareProvider);

	public sealed record TriggerOptions(string[] TriggerCharacters);

	public sealed record CodeActionOptions(string[] CodeActionKinds);


	internal sealed partial record CompletionList(bool IsIncomplete, CompletionItem[] Items, CompletionDefaults? ItemDefaults = null);
}
