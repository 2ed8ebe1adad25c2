/*
 * Expands {{name.response.body...}} and {{name.response.headers...}} placeholders in request text
 * using responses captured from earlier named requests, and also serves guard evaluation, selector
 * previews and editor completion. Select, SelectScalar and Preview turn the selector into steps
 * with ParsePath, stream the captured body through a JsonTextReader and let WriteSelection copy
 * only the matched tokens into a capped writer, instead of building the whole body as a token
 * tree. Substitute and SubstituteGuard walk placeholders left to right and splice in the selected
 * values, while SelectScalar wraps the body in GuardNumberTextReader so numbers keep their exact
 * text. DescribePath walks the same steps to list keys and array items and returns whatever it
 * gathered before any parse failure. The class keeps no mutable state; the caller's resolver and
 * onCaptureUsed callbacks link it to stored captures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.OData;

internal static class ODataResponseReferences
{
	/// <summary>
	/// A placeholder is {{ followed by at least one non-brace character and }}; the \s* parts keep
	/// surrounding spaces out of group 1.
	/// </summary>
	private static readonly Regex Placeholder = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);
	/// <summary>
	/// Group 1 is the request name, group 2 body or headers (matched case-insensitively here),
	/// group 3 the selector tail; e.g. orders.response.body.$.value[0] gives orders, body and
	/// .$.value[0].
	/// </summary>
	private static readonly Regex Prefix = new(@"^([A-Za-z_][A-Za-z0-9_]*)\.response\.(body|headers)(.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
	/// <summary>
	/// \G pins the match to the offset passed to Match, so ParsePath reads an identifier exactly
	/// where a '.' ends and DescribePath can test whether a whole key is an identifier.
	/// </summary>
	private static readonly Regex Identifier = new(@"\G[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
	/// <summary>
	/// Character cap for an expanded body, a guard string and one selected response value.
	/// </summary>
	private const int ExpansionLimit = 4 * 1024 * 1024;
	/// <summary>
	/// Used instead of ExpansionLimit when target is true, so URL and header values stay much
	/// shorter.
	/// </summary>
	private const int UrlExpansionLimit = 32 * 1024;
	/// <summary>
	/// Copies text to the output and replaces each placeholder with a value whose form depends on
	/// context: a percent-encoded JSON array for a query alias in target mode, plain scalar text
	/// when json is false, an escaped scalar inside a JSON string, or compact JSON in a JSON value
	/// position. Bad selectors, missing captures, misplaced placeholders and oversize output all
	/// throw FormatException.
	/// </summary>
	public static string Substitute(string text, bool json, Func<string, ODataCapturedResponse?> resolver, Action<ODataCapturedResponse> onCaptureUsed, bool target = false, CancellationToken cancellationToken = default)
	{
		var output = new StringBuilder();
		var last = 0;
		// Stays false when no placeholder matched; the text then comes back unchanged and the size
		// and JSON checks after the loop are skipped.
		var inserted = false;
		// JSON string state carried across placeholders; only the literal text between matches is
		// scanned, so quotes inside a selector such as ["x"] do not flip it.
		var inString = false;
		var escape = false;
		foreach (Match match in Placeholder.Matches(text))
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (json)
			{
				// Example: in {"id":"{{r.response.body.$.id}}"} the gap {"id":" holds three
				// quotes, so the placeholder is inside a string.
				for (var i = last; i < match.Index; i++)
				{
					var c = text[i];
					if (inString && escape) escape = false;
					else if (inString && c == '\\') escape = true;
					else if (c == '"') inString = !inString;
				}
			}
			output.Append(text, last, match.Index - last);
			var expression = match.Groups[1].Value.Trim();
			var prefix = Prefix.Match(expression);
			if (!prefix.Success) throw new FormatException($"Unsupported response expression '{expression}'. Use name.response.body.$ or name.response.headers.Header-Name.");
			// A null from the resolver means no capture exists under that request name.
			var capture = resolver(prefix.Groups[1].Value) ?? throw new FormatException($"No captured response for request '{prefix.Groups[1].Value}'. Run that named request first.");
			// Yields a string JValue for a header or the selected body JToken; a [*] step yields a
			// JArray.
			var selected = Select(capture, prefix.Groups[2].Value, prefix.Groups[3].Value, expression, cancellationToken);
			// Branches in order: query-alias array in target mode, plain text outside JSON
			// (strings unquoted, objects and arrays refused), inside a JSON string, or a whole
			// JSON value.
			string value;
			// Each array item must be a scalar (Scalar throws otherwise), then the compact array
			// is percent-encoded as one query value, e.g. [1,2] becomes %5B1%2C2%5D.
			if (target && selected is JArray targetArray && IsQueryAliasValue(text, match))
			{
				foreach (var item in targetArray) Scalar(item, expression);
				value = Uri.EscapeDataString(targetArray.ToString(Formatting.None));
			}
			else if (!json) value = Scalar(selected, expression);
			else if (inString)
			{
				// After a backslash the first inserted character would be read as part of an
				// escape, so the placeholder is refused.
				if (escape) throw new FormatException($"Response reference '{expression}' cannot follow a JSON escape character.");
				// Finds the closing quote of the surrounding string; -1 means it never closes, and
				// a ':' after that quote (past spaces) means the string is an object key.
				var end = FindStringEnd(text, match.Index + match.Length);
				var next = end + 1;
				while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
				if (end < 0 || (next < text.Length && text[next] == ':')) throw new FormatException($"Response reference '{expression}' cannot occur in a JSON property name or unterminated string.");
				// JsonConvert.ToString returns a quoted, escaped literal; dropping the outer
				// quotes leaves text that fits between the existing quotes, e.g. say "hi" becomes
				// say \"hi\".
				var escaped = JsonConvert.ToString(Scalar(selected, expression));
				value = escaped.Substring(1, escaped.Length - 2);
			}
			else
			{
				// Outside a string the placeholder must be a whole value: the nearest non-space
				// character before it must be ':', '[' or ',' (or none) and after it ',', ']' or
				// '}' (or none). {"n": {{...}} } passes; {"n": 1{{...}}} fails.
				var before = match.Index - 1;
				while (before >= 0 && char.IsWhiteSpace(text[before])) before--;
				var after = match.Index + match.Length;
				while (after < text.Length && char.IsWhiteSpace(text[after])) after++;
				if ((before >= 0 && ":[,".IndexOf(text[before]) < 0) || (after < text.Length && ",]}".IndexOf(text[after]) < 0))
					throw new FormatException($"Response reference '{expression}' must be an entire JSON value, not a property name or partial value.");
				// In value position objects and arrays are allowed and go in as compact JSON;
				// strings keep their quotes.
				value = selected.ToString(Formatting.None);
			}
			// Runs once per expanded placeholder, after the value is built and before the size
			// check, so a capture used twice is reported twice.
			onCaptureUsed(capture);
			// Stops one value from pushing the output past the cap before it is appended; literal
			// text between placeholders is only counted by the check after the trailing copy.
			if (output.Length + value.Length > (target ? UrlExpansionLimit : ExpansionLimit)) 
				throw new FormatException("The expanded request value is too large. Select fewer response values.");
			output.Append(value);
			last = match.Index + match.Length;
			inserted = true;
		}
		output.Append(text, last, text.Length - last);
		if (inserted && output.Length > (target ? UrlExpansionLimit : ExpansionLimit)) 
			throw new FormatException("The expanded request value is too large. Select fewer response values.");
		var result = output.ToString();
		// The finished body is reparsed with date parsing off and must be exactly one JSON value;
		// the parser error is kept as the inner exception.
		if (json && inserted)
		{
			try
			{
				using (var reader = new JsonTextReader(new StringReader(result)) { DateParseHandling = DateParseHandling.None })
				{
					JToken.ReadFrom(reader);
					if (reader.Read()) throw new JsonReaderException("Extra content after JSON value.");
				}
			}
			catch (JsonException ex) { throw new FormatException("Response substitutions must form a valid JSON body with placeholders only in value positions.", ex); }
		}
		return result;
	}
	private static bool IsQueryAliasValue(string target, Match placeholder)
	{
		var separator = target.IndexOf('?');
		if (separator < 0 || separator >= placeholder.Index) return false;
		var end = placeholder.Index + placeholder.Length;
		if (end < target.Length && target[end] != '&') return false;
		var start = separator + 1;
		// Quote tracking keeps an '&' inside a quoted literal such as 'a&b' from starting a new
		// member.
		var quote = '\0';
		for (var current = start; current < placeholder.Index; current++)
		{
			var c = target[current];
			if (c == quote) quote = '\0'; else if (quote == '\0' && (c == '\'' || c == '"')) quote = c; else if (quote == '\0' && c == '&') start = current + 1;
		}
		return quote == '\0' && Regex.IsMatch(target.Substring(start, placeholder.Index - start), @"\A@[A-Za-z_][A-Za-z0-9_]*=\z");
	}
	/// <summary>
	/// Assumes start is inside a JSON string: a backslash makes the next character ordinary, and
	/// the first unescaped quote's index is returned, or -1 if none.
	/// </summary>
	private static int FindStringEnd(string text, int start)
	{
		var escape = false;
		for (var i = start; i < text.Length; i++)
		{
			if (escape) escape = false;
			else if (text[i] == '\\') escape = true;
			else if (text[i] == '"') return i;
		}
		return -1;
	}

	/// <summary>
	/// Resolves one expression to a scalar token for guard checks, reporting failures through typed
	/// exceptions (missing capture, missing or wrong-typed selector, invalid JSON, non-scalar) as
	/// well as FormatException for bad syntax.
	/// </summary>
	internal static JToken SelectScalar(string expression, Func<string, ODataCapturedResponse?> resolver, Action<ODataCapturedResponse> onCaptureUsed, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		var prefix = Prefix.Match(expression);
		if (!prefix.Success) throw new FormatException("Unsupported response expression.");
		var capture = resolver(prefix.Groups[1].Value) ?? throw new ODataMissingCaptureException();
		// Reported before selection, so the capture counts as used even when selection then fails.
		onCaptureUsed(capture);
		JToken value;
		if (string.Equals(prefix.Groups[2].Value, "headers", StringComparison.OrdinalIgnoreCase))
		{
			var name = ParseHeader(prefix.Groups[3].Value, expression);
			// Credential headers are answered exactly like a missing header, so this method does
			// not return their values.
			if (ODataCapturedResponse.IsCredentialHeader(name) || !capture.Headers.TryGetValue(name, out var text)) 
				throw new ODataScalarSelectionException(ODataAssertionErrorKind.SelectorMissingOrWrongType);
			value = new JValue(text);
		}
		else
		{
			var steps = ParsePath(prefix.Groups[3].Value, expression);
			// GuardNumberTextReader rewrites the body so strings read as "s:..." and numbers as
			// "n:...", letting a number such as 1.10 keep its exact digits through the JToken
			// round trip.
			using (var text = new GuardNumberTextReader(capture.OpenBody(), token))
			using (var reader = new CancellableJsonReader(text, token))
			using (var writer = new BoundedJsonText())
			using (var json = new JsonTextWriter(writer))
			{
				try
				{
					// guardEncoded makes WriteSelection look for "s:"+key, since property names
					// are strings and were prefixed too.
					if (!reader.Read() || !WriteSelection(reader, json, steps, 0, guardEncoded: true)) 
						throw new ODataScalarSelectionException(ODataAssertionErrorKind.SelectorMissingOrWrongType);
					// A second top-level token means the body is not one JSON value.
					if (reader.Read()) throw new JsonReaderException("Extra content after JSON value.");
					using (var value1 = new JsonTextReader(new StringReader(writer.ToString())) { DateParseHandling = DateParseHandling.None })
						value = JToken.ReadFrom(value1);
				}
				catch (JsonException) { throw new ODataScalarSelectionException(ODataAssertionErrorKind.InvalidJson); }
				// Unwraps the encoding: "n:12.50" becomes a JRaw with text 12.50 and "s:abc" the
				// string abc; true, false and null were never wrapped and keep their own types.
				if (value.Type == JTokenType.String)
				{
					var encoded = value.Value<string>()!;
					if (encoded.StartsWith("n:", StringComparison.Ordinal)) value = new JRaw(encoded.Substring(2));
					else if (encoded.StartsWith("s:", StringComparison.Ordinal)) value = new JValue(encoded.Substring(2));
					else throw new FormatException("Invalid response scalar.");
				}
			}
		}
		// Objects and arrays, including any [*] result, are refused as non-scalar.
		return value.Type is JTokenType.Raw or JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean or JTokenType.Null
			? value
			: throw new ODataScalarSelectionException(ODataAssertionErrorKind.NonScalar);
	}
	/// <summary>
	/// Replaces each placeholder with bare scalar text from SelectScalar: numbers as their original
	/// digits, strings without quotes or escaping, booleans and null as true, false, null. Example:
	/// {{a.response.body.$.count}} &gt; 2 with count 3.50 gives 3.50 &gt; 2.
	/// </summary>
	internal static string SubstituteGuard(string text, Func<string, ODataCapturedResponse?> resolver, Action<ODataCapturedResponse> onCaptureUsed, CancellationToken token)
	{
		var output = new StringBuilder();
		var last = 0;
		foreach (Match match in Placeholder.Matches(text))
		{
			token.ThrowIfCancellationRequested();
			var value = SelectScalar(match.Groups[1].Value.Trim(), resolver, onCaptureUsed, token);
			var scalar = value.Type == JTokenType.Raw ? value.ToString() : Scalar(value, "response");
			// Summed in long so lengths near int.MaxValue cannot wrap; gap text and value are both
			// counted before anything is appended.
			if ((long)output.Length + match.Index - last + scalar.Length > ExpansionLimit) throw new FormatException("Guard value is too large.");
			output.Append(text, last, match.Index - last).Append(scalar);
			last = match.Index + match.Length;
		}
		if ((long)output.Length + text.Length - last > ExpansionLimit) throw new FormatException("Guard value is too large.");
		return output.Append(text, last, text.Length - last).ToString();
	}
	/// <summary>
	/// Splice text for a scalar: strings as their raw value, numbers, booleans and null as compact
	/// JSON (1.5, false, null); expression only fills the error message.
	/// </summary>
	private static string Scalar(JToken value, string expression) => value.Type == JTokenType.String
		? value.Value<string>()! : value.Type is JTokenType.Integer or JTokenType.Float or JTokenType.Boolean or JTokenType.Null
		? value.ToString(Formatting.None) : throw new FormatException($"Response reference '{expression}' selects an object or array; a scalar is required here.");
	/// <summary>
	/// Returns a header as a string JValue; for the body only the selected tokens are copied into a
	/// BoundedJsonText and parsed back into a JToken with dates left as strings.
	/// </summary>
	private static JToken Select(ODataCapturedResponse capture, string part, string path, string expression, CancellationToken token)
	{
		if (string.Equals(part, "headers", StringComparison.OrdinalIgnoreCase))
		{
			var name = ParseHeader(path, expression);
			return capture.Headers.TryGetValue(name, out var value) ? new JValue(value) : throw new FormatException($"Response header '{name}' is missing in '{expression}'.");
		}
		var steps = ParsePath(path, expression);
		try
		{
			using (var reader = new CancellableJsonReader(capture.OpenBody(), token))
			using (var writer = new BoundedJsonText())
			using (var json = new JsonTextWriter(writer))
			{
				if (!reader.Read() || !WriteSelection(reader, json, steps, 0)) throw new FormatException($"Response data selected by '{expression}' is missing or has the wrong type.");
				if (reader.Read()) throw new JsonReaderException("Extra content after JSON value.");
				using (var value = new JsonTextReader(new StringReader(writer.ToString())) { DateParseHandling = DateParseHandling.None })
					return JToken.ReadFrom(value);
			}
		}
		catch (JsonException ex) { throw new FormatException($"Response body for '{expression}' is not valid JSON.", ex); }
	}

	/// <summary>
	/// Throws before any write that would take the text past ExpansionLimit, so an oversized
	/// selection fails while being copied.
	/// </summary>
	private sealed class BoundedJsonText : StringWriter
	{
		private void Check(int length) { if (GetStringBuilder().Length + length > ExpansionLimit) throw new FormatException("The selected response data exceeds 4 MiB of JSON text. Select a smaller value."); }
		public override void Write(char value) { Check(1); base.Write(value); }
		public override void Write(char[] buffer, int index, int count) { Check(count); base.Write(buffer, index, count); }
		public override void Write(string? value) { Check(value?.Length ?? 0); base.Write(value); }
	}
	/// <summary>
	/// Date parsing is turned off so date-like strings stay strings in selections and completions.
	/// </summary>
	private sealed class CancellableJsonReader : JsonTextReader
	{
		private readonly CancellationToken token;
		public CancellableJsonReader(TextReader text, CancellationToken token) : base(text)
		{
			this.token = token;
			DateParseHandling = DateParseHandling.None;
		}
	}

	/// <summary>
	/// Builds a short readable view of one selector against one capture. Syntax errors throw before
	/// the capture is touched; body selections become indented JSON bounded by PreviewReader on
	/// input and PreviewText on output. literal shows a selected string without quotes; unavailable
	/// is called when no preview can be given.
	/// </summary>
	internal static string Preview(ODataCapturedResponse capture, string expression, CancellationToken token, bool literal = false, Action? unavailable = null)
	{
		var prefix = Prefix.Match(expression);
		ValidateSelector(expression);
		if (string.Equals(prefix.Groups[2].Value, "headers", StringComparison.OrdinalIgnoreCase))
		{
			var name = ParseHeader(prefix.Groups[3].Value, expression);
			if (ODataCapturedResponse.IsCredentialHeader(name))
			{
				unavailable?.Invoke();
				return "Sensitive response header is redacted and cannot be inspected.";
			}
			if (!capture.Headers.TryGetValue(name, out var value)) throw new FormatException($"The capture is available, but response header '{name}' is missing.");
			return ODataInspector.Bound(value, null);
		}
		var steps = ParsePath(prefix.Groups[3].Value, expression);
		// Declared outside the try so the truncation handler can still read the text written
		// before the limit hit.
		using var text = new PreviewText();
		try
		{
			// Reading past 64 Ki body characters throws; preview mode lets WriteSelection stop
			// after a single non-projected match, so values early in a large body can still be
			// shown.
			using var input = new PreviewReader(capture.OpenBody(), token);
			using var reader = new CancellableJsonReader(input, token);
			using var json = new JsonTextWriter(text) { Formatting = Formatting.Indented };
			if (!reader.Read() || !WriteSelection(reader, json, steps, 0, preview: true)) throw new FormatException("The capture is available, but the selector is missing or has the wrong type.");
			json.Flush();
			var result = text.ToString();
			if (literal)
			{
				using var value = new JsonTextReader(new StringReader(result)) { DateParseHandling = DateParseHandling.None };
				var item = JToken.ReadFrom(value);
				if (item.Type == JTokenType.String) return ODataInspector.Bound(item.Value<string>()!, null);
			}
			return ODataInspector.Bound(result, null);
		}
		catch (PreviewTruncatedException) { return ODataInspector.Bound(text.ToString(), "... (truncated; remaining data not inspected)"); }
		catch (PreviewReadLimitException) { unavailable?.Invoke(); return "Preview unavailable within the 64 Ki character inspection limit. Select a smaller or earlier response value; the capture is available."; }
		catch (JsonException) { throw new FormatException("The capture is available, but its body is not valid JSON at the inspected selector."); }
	}
	private sealed class PreviewTruncatedException : Exception;
	private sealed class PreviewReadLimitException : Exception;
	private sealed class PreviewText : StringWriter
	{
		private int lines = 1;
		private bool previousCarriageReturn;
		public override void Write(char value)
		{
			if (GetStringBuilder().Length == 2048) throw new PreviewTruncatedException();
			if ((value == '\r' || value == '\n' && !this.previousCarriageReturn) && ++this.lines > 20) throw new PreviewTruncatedException();
			base.Write(value);
			this.previousCarriageReturn = value == '\r';
		}
		public override void Write(char[] buffer, int index, int count) { for (var i = 0; i < count; i++) this.Write(buffer[index + i]); }
		public override void Write(string? value) { if (value is null) return; foreach (var c in value) this.Write(c); }
	}
	private sealed class PreviewReader(TextReader inner, CancellationToken token) : TextReader
	{
		/// <summary>
		/// Reads are clamped to the remaining budget; at zero the next read throws instead of
		/// signalling end of input, so a cut-off body is not parsed as complete.
		/// </summary>
		private readonly TextReader inner = inner; private readonly CancellationToken token = token; private int remaining = 64 * 1024;
		public override int Read(char[] buffer, int index, int count) { token.ThrowIfCancellationRequested(); if (remaining == 0) throw new PreviewReadLimitException(); var read = inner.Read(buffer, index, Math.Min(count, remaining)); remaining -= read; return read; }
		public override int Read() { token.ThrowIfCancellationRequested(); if (remaining == 0) throw new PreviewReadLimitException(); var read = inner.Read(); if (read >= 0) remaining--; return read; }
		protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
	}
	private sealed class GuardNumberTextReader(TextReader inner, CancellationToken token) : TextReader
	{
		private readonly TextReader inner = inner; private readonly CancellationToken token = token;
		/// <summary>
		/// pending is synthetic text still to emit; next holds one read-ahead character while
		/// scanning a number (-2 means empty, since -1 is end of input); inString and escape track
		/// JSON string state.
		/// </summary>
		private string pending = ""; private int pendingIndex; private int next = -2; private bool inString, escape;
		private int Next() { if (next != -2) { var value = next; next = -2; return value; } return inner.Read(); }
		public override int Read(char[] buffer, int index, int count)
		{
			var written = 0;
			while (written < count)
			{
				token.ThrowIfCancellationRequested();
				if (pendingIndex < pending.Length) { buffer[index + written++] = pending[pendingIndex++]; continue; }
				var current = Next(); if (current < 0) break;
				var ch = (char)current;
				// String contents pass through unchanged; only the closing quote and escapes are
				// tracked.
				if (inString) { if (escape) escape = false; else if (ch == '\\') escape = true; else if (ch == '"') inString = false; buffer[index + written++] = ch; continue; }
				// The opening quote becomes the three characters "s:, so "abc" (and every property
				// name) is emitted as "s:abc".
				if (ch == '"') { inString = true; pending = "\"s:"; pendingIndex = 0; continue; }
				// A '-' or digit outside a string starts a number; its characters are collected
				// until one that cannot belong to it, which waits in next. Example: -2.5E+3,
				// becomes "n:-2.5E+3" followed by the comma.
				if (ch == '-' || ch is >= '0' and <= '9')
				{
					var result = new StringBuilder(); result.Append(ch);
					while ((current = Next()) >= 0)
					{
						token.ThrowIfCancellationRequested(); ch = (char)current;
						if (ch is not (>= '0' and <= '9') and not '.' and not '-' and not '+' and not 'e' and not 'E') { next = current; break; }
						// A single number over 64 Ki characters is refused.
						if (result.Length >= 64 * 1024) throw new FormatException("Response number is too large."); result.Append(ch);
					}
					var text = result.ToString();
					// The emitted text is the characters as read, after NormalizeNumber has been
					// given them.
					ODataGuardComparison.NormalizeNumber(text);
					pending = "\"n:" + text + "\""; pendingIndex = 0;
					continue;
				}
				// Whitespace, structural characters and literals such as true pass through.
				buffer[index + written++] = ch;
			}
			return written;
		}
		protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
	}

	/// <summary>
	/// Checks selector syntax only, with no capture access, and returns the request name from group
	/// 1.
	/// </summary>
	internal static string ValidateSelector(string expression)
	{
		var prefix = Prefix.Match(expression);
		if (!prefix.Success) throw new FormatException("Use name.response.body.$ or name.response.headers.Header-Name.");
		if (string.Equals(prefix.Groups[2].Value, "body", StringComparison.OrdinalIgnoreCase)) ParsePath(prefix.Groups[3].Value, expression);
		else ParseHeader(prefix.Groups[3].Value, expression);
		return prefix.Groups[1].Value;
	}
	/// <summary>
	/// Accepts .Name with only HTTP token characters, or a quoted bracket key covering the whole
	/// tail; .ETag gives ETag and ['If-Match'] gives If-Match.
	/// </summary>
	private static string ParseHeader(string path, string expression)
	{
		if (path.StartsWith(".", StringComparison.Ordinal) && Regex.IsMatch(path.Substring(1), @"^[A-Za-z0-9!#$%&'*+\-.^_`|~]+$")) return path.Substring(1);
		if (TryQuotedKey(path, 0, out var quoted, out var end) && end == path.Length) return quoted;
		throw new FormatException($"Unsupported header selector in '{expression}'. Use .headers.Header-Name or .headers['Header-Name'].");
	}
	/// <summary>
	/// Turns a .$ selector into steps: (name, -1) for .name or ['name'], (null, n) for [n], (null,
	/// -1) for [*]. Example: .$.value[*]['odata.id'] gives (value,-1), (null,-1), (odata.id,-1). An
	/// empty tail after .$ selects the whole body.
	/// </summary>
	private static List<(string? Key, int Index)> ParsePath(string path, string expression)
	{
		if (!path.StartsWith(".$", StringComparison.Ordinal)) throw new FormatException($"Unsupported body selector in '{expression}'. Use .body.$ followed by properties or array indexes.");
		var steps = new List<(string?, int)>(); var wildcard = false; var i = 2;
		while (i < path.Length)
		{
			// Checked before each step, so at most 128 steps are accepted.
			if (steps.Count == 128) throw new FormatException("The response path is too deeply nested.");
			string? key = null; var index = -1;
			if (path[i] == '.')
			{
				var match = Identifier.Match(path, i + 1);
				if (!match.Success) throw new FormatException($"Unsupported body selector in '{expression}' at '{path.Substring(i)}'.");
				key = match.Value; i = match.Index + match.Length;
			}
			else if (path[i] == '[')
			{
				if (string.CompareOrdinal(path, i, "[*]", 0, 3) == 0)
				{
					if (wildcard) throw new FormatException($"Response reference '{expression}' supports only one array projection."); wildcard = true; steps.Add((null, -1)); i += 3; continue;
				}
				// Not a quoted key, so the text up to the next ']' must be ASCII digits that fit
				// in an int; [-1], [ 1], [] and values above int.MaxValue all throw.
				if (!TryQuotedKey(path, i, out var quotedKey, out var next))
				{
					var close = path.IndexOf(']', i + 1); var number = close < 0 ? "" : path.Substring(i + 1, close - i - 1);
					if (!Regex.IsMatch(number, "^[0-9]+$") || !int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out index)) throw new FormatException($"Unsupported array index in '{expression}'.");
					i = close + 1;
				}
				else { key = quotedKey; i = next; }
			}
			else throw new FormatException($"Unsupported body selector in '{expression}' at '{path.Substring(i)}'.");
			steps.Add((key, index));
		}
		return steps;
	}
	/// <summary>
	/// Walks the reader along steps from the token it is on and writes the selection to writer.
	/// Returns false when a step meets the wrong container type or finds no match; broken nesting
	/// throws. Apart from the preview shortcut the reader ends on the last token of the value it
	/// started on.
	/// </summary>
	private static bool WriteSelection(JsonTextReader reader, JsonWriter writer, List<(string? Key, int Index)> steps, int depth, bool preview = false, bool guardEncoded = false)
	{
		if (depth == steps.Count)
		{
			writer.WriteToken(reader);
			return true;
		}
		var step = steps[depth];
		var property = step.Key != null;
		// A name step needs an object and an index or [*] step an array; anything else is a miss,
		// not an error.
		if (reader.TokenType != (property ? JsonToken.StartObject : JsonToken.StartArray)) return false;
		var endToken = property ? JsonToken.EndObject : JsonToken.EndArray;
		// A projection writes one output array of every element's selection and counts as found
		// even for an empty array; $.value[*].Id on {"value":[{"Id":1},{"Id":2}]} writes [1,2].
		var projection = !property && step.Index == -1;
		var found = projection;
		if (projection) writer.WriteStartArray();
		var index = 0;
		while (reader.Read() && reader.TokenType != endToken)
		{
			if (reader.TokenType != JsonToken.Comment)
			{
				// found blocks later matches, so with duplicate keys the first one is used.
				var match = projection || (!found && (property ? Equals(reader.Value, guardEncoded ? "s:" + step.Key : step.Key) : index == step.Index));
				// Moves from the property name to its value, which is then matched or skipped.
				if (property && !reader.Read()) throw new JsonReaderException("Missing property value.");
				if (match)
				{
					// One projected element failing a later step fails the whole selection, e.g.
					// $.value[*].Id when one element lacks Id.
					if (!WriteSelection(reader, writer, steps, depth + 1, preview, guardEncoded)) return false;
					found = true;
					// In preview mode a match with no [*] here or earlier returns at once and
					// leaves the rest of the body unread.
					if (preview && !projection && !steps.Take(depth).Any(static step => step.Key == null && step.Index < 0)) return true;
				}
				else reader.Skip();
				index++;
			}
		}
		// Input ended before the container closed.
		if (reader.TokenType != endToken) throw new JsonReaderException("Unterminated container.");
		if (projection) writer.WriteEndArray();
		return found;
	}

	/// <summary>
	/// Lists completions for an editor at a path given without its leading '.', e.g. $.value[0]:
	/// keys seen at the target with their kinds, kinds of array elements 0 to 7, and [*] when the
	/// target is an array. A selector or body failure ends the walk and what was gathered is still
	/// returned.
	/// </summary>
	internal static ODataResponseCompletion[] DescribePath(ODataCapturedResponse capture, string path, CancellationToken token)
	{
		var keys = new Dictionary<string, string>(StringComparer.Ordinal);
		var indices = new List<string>(8);
		var array = false;
		try
		{
			var steps = ParsePath("." + path, path);
			using var reader = new CancellableJsonReader(capture.OpenBody(), token);
			if (reader.Read()) Describe(0);

			void Describe(int depth)
			{
				token.ThrowIfCancellationRequested();
				if (depth == steps.Count)
				{
					if (reader.TokenType == JsonToken.StartArray)
					{
						array = true;
						// Only the first eight elements are classified; a position whose kind
						// differs between visited arrays becomes Mixed types.
						for (var item = 0; item < 8 && reader.Read() && reader.TokenType != JsonToken.EndArray;)
							if (reader.TokenType != JsonToken.Comment)
							{
								var type = CompletionType(reader.TokenType);
								if (item == indices.Count) indices.Add(type);
								else if (indices[item] != type) indices[item] = "Mixed types";
								item++;
								reader.Skip();
							}
					}
					else if (reader.TokenType == JsonToken.StartObject)
						while (keys.Count < 128 && reader.Read() && reader.TokenType == JsonToken.PropertyName)
						{
							token.ThrowIfCancellationRequested();
							var key = reader.Value as string;
							if (!reader.Read()) break;
							// Keeps keys up to 256 characters without control characters or
							// braces, since a brace cannot sit inside a {{ }} placeholder; at most
							// 128 distinct keys are gathered across all visited objects.
							if (key != null && key.Length <= 256 && !key.Any(static c => char.IsControl(c) || c is '{' or '}'))
							{
								var type = CompletionType(reader.TokenType);
								if (!keys.TryGetValue(key, out var old)) keys.Add(key, type);
								else if (old != type) keys[key] = "Mixed types";
							}
							reader.Skip();
						}
					return;
				}
				var step = steps[depth];
				var property = step.Key != null;
				var projection = !property && step.Index < 0;
				// The body does not fit the path here, so this branch adds nothing.
				if (reader.TokenType != (property ? JsonToken.StartObject : JsonToken.StartArray)) return;
				for (var index = 0; reader.Read() && reader.TokenType != (property ? JsonToken.EndObject : JsonToken.EndArray);)
				{
					token.ThrowIfCancellationRequested();
					if (reader.TokenType != JsonToken.Comment)
					{
						var selected = projection || (property ? Equals(reader.Value, step.Key) : index == step.Index);
						if (property && !reader.Read()) return;
						if (selected)
						{
							// Depth recorded first lets the loop below read through whatever part
							// of the element Describe left unread.
							var start = reader.Depth;
							Describe(depth + 1);
							// A key or index step stops after its one match; a [*] step visits
							// elements 0 to 7 and stops early once 128 keys are known.
							if (!projection || index == 7 || keys.Count >= 128) return;
							while (reader.Depth > start && reader.Read()) token.ThrowIfCancellationRequested();
						}
						reader.Skip();
						index++;
					}
				}
			}
		}
		catch (JsonException) { }
		catch (FormatException) { }
		catch (IOException) { }
		// Keys sorted ordinally, then [n] items, then [*]. Whole-identifier keys complete as .key,
		// others as ['key'] with backslash and single quote escaped as TryQuotedKey reads them,
		// e.g. odata.id gives ['odata.id'].
		return keys.OrderBy(static pair => pair.Key, StringComparer.Ordinal)
			.Select(pair =>
			{
				var match = Identifier.Match(pair.Key);
				var property = match?.Success == true && match.Length == pair.Key.Length;
				var insert = property ? "." + pair.Key : "['" + pair.Key.Replace("\\", "\\\\").Replace("'", "\\'") + "']";
				return new ODataResponseCompletion(insert, pair.Value);
			})
			.Concat(indices.Select((type, index) => new ODataResponseCompletion("[" + index.ToString(CultureInfo.InvariantCulture) + "]", type)))
			.Concat(array ? new[] { new ODataResponseCompletion("[*]", "All array items") } : Array.Empty<ODataResponseCompletion>()).ToArray();

		// Kind label shown beside a completion; Date is labelled String and unlisted tokens Value.
		static string CompletionType(JsonToken token) => token switch
		{
			JsonToken.StartObject => "Object",
			JsonToken.StartArray => "Array",
			JsonToken.Integer or JsonToken.Float => "Number",
			JsonToken.Boolean => "Boolean",
			JsonToken.Null => "Null",
			JsonToken.String or JsonToken.Date => "String",
			_ => "Value"
		};
	}

	/// <summary>
	/// Reads ['...'] or ["..."] at start; a backslash may only escape the opening quote or a
	/// backslash. On success key is the unescaped text and end the index after ']', e.g. ['a\'b']
	/// gives a'b; anything else returns false.
	/// </summary>
	private static bool TryQuotedKey(string path, int start, out string key, out int end)
	{
		key = ""; end = start;
		// At least '[', a quote and one more character must remain.
		if (start + 2 >= path.Length || path[start] != '[' || (path[start + 1] != '\'' && path[start + 1] != '"')) return false;
		var quote = path[start + 1]; var text = new StringBuilder();
		for (var i = start + 2; i < path.Length; i++)
		{
			if (path[i] == quote)
			{
				if (i + 1 >= path.Length || path[i + 1] != ']') return false;
				key = text.ToString(); end = i + 2; return true;
			}
			if (path[i] == '\\' && (++i >= path.Length || path[i] != quote && path[i] != '\\')) return false;
			text.Append(path[i]);
		}
		return false;
	}
}
