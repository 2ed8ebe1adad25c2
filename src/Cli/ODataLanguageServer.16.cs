/*
 * Serves language features for OData query documents over JSON-RPC: RunAsync connects to a named
 * pipe, frames messages with length headers and dispatches incoming LSP requests and notifications
 * to the handler methods below. Open documents are kept as full text, version and tracked document
 * in three URI-keyed dictionaries that the open, change and release handlers update together. Each
 * feature handler deserializes its raw parameters with TryGetParam, looks up the stored text and
 * delegates to the OData analysis services. Those services exist only after a set-environment
 * notification has authenticated and RebuildEdmAndAnalyzer has found a cached model. Diagnostics
 * are pushed back as notifications after each open, change, release and environment switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using OData = BraneNia.Cli.ODataService;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;

namespace BraneNia.Cli
{
	// ── LSP server ────────────────────────────────────────────────────────────

	internal sealed partial class ODataLanguageServer
	{
		// ── LSP base protocol message types ───────────────────────────────────

		internal sealed record LspDiagnostic(Range Range, string Message, [property: JsonConverter(typeof(SeverityConverter))] string Severity);

		/// <summary>
		/// Keeps LSP severity as a string inside the record but puts it on the wire as a number.
		/// For example, PublishDiagnosticsAsync maps level 1 to "2", which Write emits as 2, so
		/// Write expects a value that parses as an integer.
		/// </summary>
		private sealed class SeverityConverter : JsonConverter<string>
		{
			/// <summary>
			/// A numeric token is turned back into its digit string, so reading 2 yields "2"; a
			/// string token is taken as is, and a JSON null becomes the empty string.
			/// </summary>
			public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
				=> reader.TokenType == JsonTokenType.Number ? reader.GetInt32().ToString() : reader.GetString() ?? "";
			public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
				=> writer.WriteNumberValue(int.Parse(value));
		}

		internal sealed record DiagnosticsNotification(
			[property: System.Text.Json.Serialization.JsonPropertyName("textDocument")] DocumentIdentifier TextDocument,
			[property: System.Text.Json.Serialization.JsonPropertyName("diagnostics")] LspDiagnostic[] Diagnostics);

		internal sealed record MessageNotification(
			[property: System.Text.Json.Serialization.JsonPropertyName("type")] int Type,
			[property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message);

		internal sealed record InitializeRequest();
		internal sealed record InitializeResult(
			[property: JsonPropertyName("capabilities")] object Capabilities);

		internal sealed record EnvironmentSelection([property: JsonPropertyName("environmentUrl")] string? EnvironmentUrl);
		internal sealed record OpenDocument([property: JsonPropertyName("textDocument")] OData.TrackedDocument TextDocument);
		internal sealed record ChangeDocument(
			[property: JsonPropertyName("textDocument")] OData.TrackedDocument TextDocument,
			[property: JsonPropertyName("contentChanges")] ChangeEvent[]? ContentChanges);
		/// <summary>
		/// Has no JsonPropertyName attributes; the camel-case policy in ProtocolJson gives Uri the
		/// wire name uri, and case-insensitive reading accepts other casings too.
		/// </summary>
		internal record DocumentIdentifier(string Uri);
		internal sealed record DocumentRequest(DocumentIdentifier TextDocument);
		internal sealed record FormattingRequest(
			[property: JsonPropertyName("textDocument")] DocumentIdentifier TextDocument,
			[property: JsonPropertyName("options")] JsonElement? Options);
		internal sealed record CompletionRequest(
			[property: JsonPropertyName("textDocument")] DocumentIdentifier TextDocument,
			[property: JsonPropertyName("position")] Position Position);
		internal sealed record HoverResult([property: JsonPropertyName("contents")] object Contents);
		internal sealed record SignatureHelpResult(
			[property: JsonPropertyName("signatures")] object[] Signatures,
			[property: JsonPropertyName("activeSignature")] int ActiveSignature,
			[property: JsonPropertyName("activeParameter")] int ActiveParameter);
		internal sealed record SymbolInformation(
			[property: JsonPropertyName("name")] string Name,
			[property: JsonPropertyName("kind")] int Kind,
			[property: JsonPropertyName("location")] DocumentLocation Location);
		internal sealed record DocumentSymbol(
			[property: JsonPropertyName("name")] string Name,
			[property: JsonPropertyName("detail")] string? Detail,
			[property: JsonPropertyName("kind")] int Kind,
			[property: JsonPropertyName("range")] Range Range,
			[property: JsonPropertyName("selectionRange")] Range SelectionRange);
		internal sealed record CodeActionRequest(
			[property: JsonPropertyName("textDocument")] DocumentIdentifier TextDocument,
			[property: JsonPropertyName("range")] Range Range,
			[property: JsonPropertyName("context")] OData.CodeActionContext Context);
		internal sealed record RenameRequest(
			[property: JsonPropertyName("textDocument")] DocumentIdentifier TextDocument,
			[property: JsonPropertyName("position")] Position Position,
			[property: JsonPropertyName("newName")] string NewName);
		internal sealed record RenameOptions([property: JsonPropertyName("prepareProvider")] bool PrepareProvider);
		internal sealed record PrepareRenameResult(
			[property: JsonPropertyName("range")] Range Range,
			[property: JsonPropertyName("placeholder")] string Placeholder);

		internal sealed record WorkspaceEdit(
			[property: JsonPropertyName("changes")] Dictionary<string, DocumentEdit[]> Changes,
			[property: JsonPropertyName("documentChanges")] DocumentEdit[]? DocumentChanges);

		internal sealed record DocumentEdit(
			VersionedDocument TextDocument,
			TextEdit[] Edits)
		{
			/// <summary>
			/// Pairs the URI with the version carried by the edit result and copies each edit's
			/// range and new text into a protocol TextEdit.
			/// </summary>
			internal static DocumentEdit From(string uri, OData.DocumentEditResult res)
				=> new(new VersionedDocument(uri, res.Version), [.. res.Edits.Select(e => new TextEdit(e.Range, e.NewText))]);
		}

		internal sealed record TextEdit(
			[property: JsonPropertyName("range")] OData.Range Range,
			[property: JsonPropertyName("newText")] string NewText);

		/// <summary>
		/// Source-generated JSON metadata for the protocol's request/notification
		/// envelopes. Replaces the System.Text.Json reflection paths StreamJsonRpc
		/// uses for LSP body serialization.
		/// </summary>
		[JsonSourceGenerationOptions(
			PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
			PropertyNameCaseInsensitive = true,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
		[JsonSerializable(typeof(InitializeRequest))]
		[JsonSerializable(typeof(InitializeResult))]
		[JsonSerializable(typeof(RenameOptions))]
		[JsonSerializable(typeof(bool))]
		[JsonSerializable(typeof(string))]
		[JsonSerializable(typeof(EnvironmentSelection))]
		[JsonSerializable(typeof(OpenDocument))]
		[JsonSerializable(typeof(ChangeDocument))]
		[JsonSerializable(typeof(DocumentRequest))]
		[JsonSerializable(typeof(FormattingRequest))]
		[JsonSerializable(typeof(CompletionRequest))]
		[JsonSerializable(typeof(CompletionList))]
		[JsonSerializable(typeof(CompletionItem[]))]
		[JsonSerializable(typeof(HoverResult))]
		[JsonSerializable(typeof(SignatureHelpResult))]
		[JsonSerializable(typeof(object[]))]
		[JsonSerializable(typeof(SymbolInformation))]
		[JsonSerializable(typeof(DocumentSymbol))]
		[JsonSerializable(typeof(FoldingRange[]))]
		[JsonSerializable(typeof(CodeActionRequest))]
		[JsonSerializable(typeof(CodeAction[]))]
		[JsonSerializable(typeof(RenameRequest))]
		[JsonSerializable(typeof(PrepareRenameResult))]
		[JsonSerializable(typeof(WorkspaceEdit))]
		[JsonSerializable(typeof(TextEdit[]))]
		[JsonSerializable(typeof(DiagnosticsNotification))]
		[JsonSerializable(typeof(MessageNotification))]
		[JsonSerializable(typeof(JsonObject))]
		[JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
		[JsonSerializable(typeof(StreamJsonRpc.RequestId))]
		internal sealed partial class ProtocolJson : JsonSerializerContext { }

		/// <summary>
		/// Set at the start of RunAsync; it is the key for the model cache and the starting point
		/// for finding the project root during authentication.
		/// </summary>
		private string _workspaceRoot;
		/// <summary>
		/// Passed unchanged to both diagnostics and rename, so the two work from the same header
		/// template.
		/// </summary>
		private string _headerTemplate = "{{=settings.namespace}}";
		/// <summary>
		/// Null until RebuildEdmAndAnalyzer finds a cached model; the four service fields below are
		/// set or cleared together with it, and handlers reach them through null-conditional calls
		/// so a missing model yields empty or null replies.
		/// </summary>
		private OData.EdmModel? _edm;
		private OData.DocumentContextAnalyzer? _analyzer;
		private OData.SemanticOperations? _semantic;
		private OData.RefactoringOperations? _refactorOps;
		private OData.CompletionService? _completion;
		private JsonRpc? _rpc;
		/// <summary>
		/// Keyed by document URI with case ignored; this holds the text every feature handler
		/// reads, and a URI missing here makes those handlers return early.
		/// </summary>
		private readonly Dictionary<string, string> _documents = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, int> _documentVersions = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, OData.TrackedDocument> _trackedDocuments = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Returns only when the JSON-RPC connection completes; a faulted connection is logged
		/// rather than thrown.
		/// </summary>
		public async Task RunAsync(string workspaceRoot)
		{
			_workspaceRoot = workspaceRoot;
			// Connects as a pipe client to the CliRuntime.Endpoint pipe on the local machine;
			// ConnectAsync with no timeout waits until that pipe accepts.
			using var pipe = new NamedPipeClientStream(
				".", CliRuntime.Endpoint, PipeDirection.InOut, PipeOptions.Asynchronous);

			await pipe.ConnectAsync();
			// Uses the source-generated ProtocolJson options, so request and reply bodies follow
			// its camel-case naming and null-omitting rules.
			var formatter = new SystemTextJsonFormatter
			{
				JsonSerializerOptions = ProtocolJson.Default.Options,
			};
			var handler = new LengthHeaderMessageHandler(pipe, pipe, formatter);

			using var vscodeRpc = new JsonRpc(handler, this);
			// Stored before listening starts so SendNotificationAsync can reach the client as soon
			// as handlers run.
			_rpc = vscodeRpc;
			// Handlers run one at a time, so the document dictionaries and service fields are
			// never touched by two handlers at once; they can still interleave at await points.
			vscodeRpc.SynchronizationContext = new NonConcurrentSynchronizationContext(sticky: false);
			vscodeRpc.StartListening();

			try { await vscodeRpc.Completion; }
			catch (Exception ex) { Log("RPC error: " + ex.Message); }
		}

		// Called by StreamJsonRpc when the client sends an LSP notification (no response required)
		[JsonRpcMethod(VsLspMethods.DidChangeConfiguration, UseSingleObjectParameterDeserialization = true)]
		public void OnDidChangeConfiguration(JsonElement? _) { }

		// Called by StreamJsonRpc for LSP requests — no envelope attribute, server controls the response body
		[JsonRpcMethod(VsLspMethods.Initialize, UseSingleObjectParameterDeserialization = true)]
		public InitializeResult Initialize(JsonElement? p)
		{
			Log("Initialize request");
			// Change kind 1 asks for full-document sync, which is why OnDidChangeAsync stores only
			// the last content change as the whole text. The trigger characters decide when the
			// client asks for completion and signature help.
			return new InitializeResult(new JsonObject
			{
				["textDocumentSync"] = new JsonObject { ["openClose"] = true, ["change"] = 1, ["save"] = new JsonObject { ["includeText"] = false } },
				["completionProvider"] = new JsonObject { ["triggerCharacters"] = new JsonArray("/", "(", "=", ",", " ") },
				["hoverProvider"] = true,
				["signatureHelpProvider"] = new JsonObject { ["triggerCharacters"] = new JsonArray("(", "/") },
				["documentSymbolProvider"] = true,
				["codeActionProvider"] = true,
				["documentFormattingProvider"] = true,
				["foldingRangeProvider"] = true,
				["renameProvider"] = new JsonObject { ["prepareProvider"] = true },
				["documentLinkProvider"] = new JsonObject(),
				["workspace"] = new JsonObject(),
			});
		}

		[JsonRpcMethod(VsLspMethods.Initialized, UseSingleObjectParameterDeserialization = true)]
		public void OnInitialized(JsonElement? _) => Log("Client initialized");

		[JsonRpcMethod(VsLspMethods.SetTrace, UseSingleObjectParameterDeserialization = true)]
		public void OnSetTrace(JsonElement? _) { }

		[JsonRpcMethod(DaxLspMethods.ReleaseDocument, UseSingleObjectParameterDeserialization = true)]
		public async Task OnReleaseDocumentAsync(JsonElement? raw)
		{
			// This is a notification, so unreadable or empty parameters are simply ignored without
			// any reply.
			if (!TryGetParam<DocumentIdentifier>(raw, out var doc)) return;
			if (doc == null) return;

			_documents.Remove(doc.Uri);
			_documentVersions.Remove(doc.Uri);
			_trackedDocuments.Remove(doc.Uri);
			Log($"Document released: {doc.Uri}");
			// Publishing an empty list clears any diagnostics the client still shows for the
			// released document.
			await SendNotificationAsync(VsLspMethods.PublicDiagnostics, new DiagnosticsNotification(new DocumentIdentifier(doc.Uri), []));
		}

		[JsonRpcMethod(DaxLspMethods.SetEnvironment, UseSingleObjectParameterDeserialization = true)]
		public async Task OnSetEnvironmentAsync(JsonElement? raw)
		{
			// A selection without a URL is ignored and leaves the current model in place.
			if (!TryGetParam<EnvironmentSelection>(raw, out var sel)) return;
			if (sel?.EnvironmentUrl is null) return;

			string projectRoot = OData.ConfigurationProvider.GetProjectRoot(_workspaceRoot);
			try
			{
				// Authentication comes before the rebuild and the rebuild before republishing, so
				// each open document is rechecked against the new model; if authentication throws,
				// the rebuild is skipped and the previous services remain.
				await AuthenticateAsync(sel.EnvironmentUrl, projectRoot);
				RebuildEdmAndAnalyzer();
				Log($"Environment switched to {sel.EnvironmentUrl}");
				// The keys are copied first because the loop awaits, and another handler may add
				// or remove documents in between.
				foreach (var uri in _documents.Keys.ToList())
					await PublishDiagnosticsAsync(uri);
			}
			catch (Exception ex)
			{
				Log("Environment switch error: " + ex.Message);
				// Message type 1 shows the failure to the user as an error.
				await SendNotificationAsync(VsLspMethods.WindowShowMessage,
					new MessageNotification(1, $"Failed to switch environment: {ex.Message}"));
			}
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentDidOpen, UseSingleObjectParameterDeserialization = true)]
		public async Task OnDidOpenAsync(JsonElement? raw)
		{
			if (!TryGetParam<OpenDocument>(raw, out var doc)) return;
			if (doc?.TextDocument is null) return;
			// All three maps are written together so that a URI present in one is present in the
			// others.
			_documents[doc.TextDocument.Uri] = doc.TextDocument.Text;
			_documentVersions[doc.TextDocument.Uri] = doc.TextDocument.Version;
			_trackedDocuments[doc.TextDocument.Uri] = doc.TextDocument;
			Log($"Document opened: {doc.TextDocument.Uri}");
			await PublishDiagnosticsAsync(doc.TextDocument.Uri);
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentDidChange, UseSingleObjectParameterDeserialization = true)]
		public async Task OnDidChangeAsync(JsonElement? raw)
		{
			if (!TryGetParam<ChangeDocument>(raw, out var change)) return;
			if (change?.TextDocument is null) return;

			string uri = change.TextDocument.Uri;
			// With full sync, the last change holds the complete new text. A missing or empty
			// change list leaves text, version and tracked document unchanged, yet diagnostics are
			// still republished.
			if (change.ContentChanges?.Length > 0)
			{
				_documents[uri] = change.ContentChanges[^1].Text;
				_documentVersions[uri] = change.TextDocument.Version;
				_trackedDocuments[uri] = change.TextDocument;
			}
			Log($"Document changed: {uri}");
			await PublishDiagnosticsAsync(uri);
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentFormatting, UseSingleObjectParameterDeserialization = true)]
		public async Task<TextEdit[]?> OnFormattingAsync(JsonElement? raw)
		{
			// Returns null for unreadable parameters or an unknown document, and an empty edit
			// list when the formatter changes nothing.
			if (!TryGetParam<FormattingRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;

			string formatted = OData.TextFormatter.Format(text);
			if (formatted == text) return [];

			// Counts newline characters to find the last line index; the edit ends at the start of
			// the line after it, so it spans the whole text. For example, "a\nb" has one newline,
			// so the range runs from (0,0) to (2,0) and is replaced by the formatted text.
			int lastLine = string.Concat(text.Where(ch => ch == '\n')).Length;
			return [new TextEdit(new OData.Range(new OData.Position(0, 0), new OData.Position(lastLine + 1, 0)), formatted)];
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentCompletion, UseSingleObjectParameterDeserialization = true)]
		public async Task<CompletionList> OnCompletionAsync(JsonElement? raw)
		{
			if (!TryGetParam<CompletionRequest>(raw, out var req) || req?.TextDocument is null)
				return new CompletionList(false, []);
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text))
				return new CompletionList(false, []);

			// The current entity set is computed only for documents held as tracked documents and
			// only when an analyzer exists; otherwise completions are requested with null.
			string? currentSet = null;
			if (_trackedDocuments.TryGetValue(req.TextDocument.Uri, out var td))
			{
				currentSet = _analyzer?.GetCurrentEntitySet(
					td.EntityUriRange,
					text,
					OData.Position.From(req.Position));
			}

			// With no completion service, the reply is a list with no items rather than null.
			return new CompletionList(false, _completion?.GetCompletions(text, req.Position, currentSet) ?? []);
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentHover, UseSingleObjectParameterDeserialization = true)]
		public async Task<HoverResult?> OnHoverAsync(JsonElement? raw)
		{
			// Hover reuses CompletionRequest because both carry only a text document and a
			// position.
			if (!TryGetParam<CompletionRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;

			string? content = _semantic?.GetHoverContent(text, OData.Position.From(req.Position));
			// The content is sent as a markdown markup object; no content gives a null reply,
			// which tells the client there is nothing to show.
			return content is null ? null : new HoverResult(new JsonObject { ["kind"] = VsMarkupKinds.Markdown, ["value"] = content });
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentSignatureHelp, UseSingleObjectParameterDeserialization = true)]
		public async Task<SignatureHelpResult?> OnSignatureHelpAsync(JsonElement? raw)
		{
			if (!TryGetParam<CompletionRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;

			var result = _semantic?.GetSignatureHelp(text, OData.Position.From(req.Position));
			if (result is null) return null;

			// The service returns one signature as a label, parameter labels and an active
			// parameter index. Each parameter label is wrapped as an object with a label field,
			// and activeSignature is 0 because only that one signature is sent.
			var (label, parameters, activeParameter) = result.Value;
			var tokenParams = parameters.Select(p => (object)new { label = p }).ToArray();
			var sig = new { label, parameters = tokenParams };
			return new SignatureHelpResult(new object[] { sig }, 0, activeParameter);
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentDocumentSymbol, UseSingleObjectParameterDeserialization = true)]
		public async Task<object[]?> OnDocumentSymbolAsync(JsonElement? raw)
		{
			if (!TryGetParam<DocumentRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;

			var symbols = _semantic?.GetDocumentSymbols(text);
			// No semantic service gives an empty array, while unreadable parameters or an unknown
			// document give null.
			if (symbols is null) return [];

			// Each symbol is rebuilt as an anonymous object whose ranges pass through
			// OData.Range.To, so the reply carries the protocol range shape.
			var converted = symbols.Select(s => (object)new
			{
				name = s.Name,
				detail = s.Detail,
				kind = s.Kind,
				range = OData.Range.To(s.Range),
				selectionRange = OData.Range.To(s.SelectionRange),
			}).ToArray();
			return converted;
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentFoldingRange, UseSingleObjectParameterDeserialization = true)]
		public async Task<FoldingRange[]?> OnFoldingRangeAsync(JsonElement? raw)
		{
			if (!TryGetParam<DocumentRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;
			return _semantic?.GetFoldingRanges(text) ?? [];
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentCodeAction, UseSingleObjectParameterDeserialization = true)]
		public async Task<CodeAction[]?> OnCodeActionAsync(JsonElement? raw)
		{
			if (!TryGetParam<CodeActionRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;
			// The request range is split into its start and end positions, and the client's
			// context is passed through unchanged.
			return _semantic?.GetCodeActions(text, req.TextDocument.Uri, OData.Position.From(req.Range.Start), OData.Position.From(req.Range.End), req.Context) ?? [];
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentPrepareRename, UseSingleObjectParameterDeserialization = true)]
		public async Task<PrepareRenameResult?> OnPrepareRenameAsync(JsonElement? raw)
		{
			if (!TryGetParam<CompletionRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;
			// No rename span at the position gives a null reply, which tells the client that
			// rename is not available there.
			var span = _refactorOps?.GetRenameSpan(text, OData.Position.From(req.Position));
			return span is null ? null : new PrepareRenameResult(OData.Range.To(span.Value), PlaceholderText(req.TextDocument.Uri));
		}

		[JsonRpcMethod(VsLspMethods.TextDocumentRename, UseSingleObjectParameterDeserialization = true)]
		public async Task<WorkspaceEdit?> OnRenameAsync(JsonElement? raw)
		{
			if (!TryGetParam<RenameRequest>(raw, out var req) || req?.TextDocument is null) return null;
			if (!_documents.TryGetValue(req.TextDocument.Uri, out var text)) return null;
			var edit = _refactorOps?.GetRenameEdit(text, OData.Position.From(req.Position), req.NewName, _headerTemplate);
			// The edit goes only in documentChanges, as a single versioned document edit; the null
			// changes map is left out of the JSON because ProtocolJson omits null values when
			// writing.
			return edit is null ? null : new WorkspaceEdit(
				null!,
				new[] { DocumentEdit.From(req.TextDocument.Uri, edit) });
		}

		private async Task SendNotificationAsync(string method, object payload)
		{
			// Before RunAsync sets the connection nothing is sent. Send failures are logged and
			// swallowed, so a handler that notifies does not fault because of them.
			try
			{
				if (_rpc is null) return;
				await _rpc.NotifyAsync(method, payload);
			}
			catch (Exception ex) { Log($"Send notification error ({method}): {ex.Message}"); }
		}

		private async Task PublishDiagnosticsAsync(string uri)
		{
			if (!_documents.TryGetValue(uri, out var text)) return;

			List<LspDiagnostic> diagnostics = [];
			try
			{
				// Without a model, only syntax checks are requested; with one, the full check also
				// uses the header template and the model. If no semantic service exists, diags
				// stays null and the loop runs over an empty collection.
				IEnumerable<OData.SemanticDiagnostic>? diags = _edm is null
					? _semantic?.GetSyntaxDiagnostics(text)
					: _semantic?.GetDiagnostics(text, _headerTemplate, _edm);
				// Severity is chosen from the level: 0 becomes "1", 1 becomes "2" and any other
				// level "3", the LSP error, warning and information codes.
				foreach (var d in diags ?? [])
					diagnostics.Add(new LspDiagnostic(OData.Range.To(d.Range), d.Message, d.Level switch
					{
						0 => "1",
						1 => "2",
						_ => "3",
					}));
			}
			catch (Exception ex) { Log($"Diagnostics error for {uri}: {ex.Message}"); }

			// Sent even when analysis threw, carrying whatever diagnostics were collected before
			// the exception.
			await SendNotificationAsync(VsLspMethods.PublicDiagnostics, new DiagnosticsNotification(new DocumentIdentifier(uri), [.. diagnostics]));
		}

		private string PlaceholderText(string uri)
		{
			if (_documents.TryGetValue(uri, out var text))
			{
				// Position (0,0) decides which name to offer. If it lies inside a header or
				// comment, or no refactoring service exists, the saved-name span is requested;
				// otherwise the entity-set-name span is. The first item of the returned pair is
				// used, and a missing service gives 0.
				int span = _refactorOps == null || OData.DocumentContextAnalyzer.IsInsideHeaderOrComment(uri, text, OData.Position.From(0, 0))
					? _refactorOps?.GetSavedNameSpan(text).Item1 ?? 0
					: _refactorOps?.GetEntitySetNameSpan(text).Item1 ?? 0
					;
				// A span of 0 falls back to the URI as the placeholder.
				return span == 0
					? uri
					: text[span.SpanSection(text)];
			}
			// An unknown document also falls back to its URI.
			return uri;
		}

		private static bool TryGetParam<T>(JsonElement? raw, out T? value) where T : class
		{
			// Returns false with a null value for absent parameters, a JSON null or any
			// deserialization failure, which is logged; callers then return early.
			value = null;
			if (raw is null) return false;
			try { value = raw.Value.Deserialize<T>(ProtocolJson.Default.Options); return value is not null; }
			catch (Exception ex) { Log($"Param deserialization error: {ex.Message}"); return false; }
		}

		void RebuildEdmAndAnalyzer()
		{
			// The model comes from the shared cache for the workspace root; a miss clears every
			// service, so none of them outlives the model it was built on.
			_edm = OData.EdmModelCache.Instance.TryGet(_workspaceRoot);
			if (_edm == null)
			{
				_analyzer = null;
				_semantic = null;
				_refactorOps = null;
				_completion = null;
				return;
			}
			// All four services share one analyzer built on this model.
			_analyzer = new OData.DocumentContextAnalyzer(_edm);
			_semantic = new OData.SemanticOperations(_analyzer);
			_refactorOps = new OData.RefactoringOperations(_analyzer);
			_completion = new OData.CompletionService(_analyzer);
		}

		private async static Task AuthenticateAsync(string? envUrl, string projectRoot)
		{
			var settings = OData.SettingsData.FromRoot(projectRoot);
			// The result is discarded; an exception from the call propagates to
			// OnSetEnvironmentAsync, which reports it to the user.
			await OData.ODataConnectionFactory.CreateAsync(
				settings,
				new ClientLogger(),
				new XrmToolPromptProvider(),
				envUrl);
		}

		private static void Log(string msg)
		{
			// Each message is appended to one log file in the temp directory with a local time
			// stamp to the millisecond; the write runs synchronously on the calling handler.
			string logPath = Path.Combine(Path.GetTempPath(), "dax-lsp.log");
			File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
		}
	}
}
