/*
 * Works out what the editor should offer when the cursor is inside a {{ placeholder on a single
 * line. TryGetSpan and TryGetCapturedSpan match the text before the cursor against end-anchored
 * patterns. Each reports the range to replace, which runs on past the cursor over the rest of the
 * token. StartsResponseSegment uses both to decide whether a typed '.' or '[' should open
 * completion. GetItems turns a qualifier into candidates.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace BraneNia.OData
{
	/// <summary>Resolves editor position to OData placeholder completion context.</summary>
	internal static class ODataCompletion
	{
		/// <summary>
		/// column is the cursor just after the typed character and must not exceed line.Length.
		/// Example: typing '.' in "{{orders." gives the qualifier "orders.", whose part from the
		/// first dot is ".", so completion opens.
		/// </summary>
		public static bool StartsResponseSegment(string line, int column, char character)
		{
			if (!(column > 0 && column <= line.Length && line[column - 1] == character &&
				(character is '.' or '[')))
			{
				return false;
			}

			if (TryGetCapturedSpan(line, column, out _, out _, out _, out _))
			{
				return true;
			}

			if (character != '.' || !TryGetSpan(line, column, out _, out _, out var qualifier))
			{
				return false;
			}

			var dot = qualifier.IndexOf('.');
			return dot >= 0 && qualifier[dot..] is "." or ".response." or ".response.body.";
		}

		/// <summary>
		/// Group 1 holds up to three finished "identifier." segments; group 2 is the partial name
		/// being typed, which may start with '$'.
		/// </summary>
		private static readonly Regex Prefix = new(@"\{\{[ \t]*((?:[A-Za-z_][A-Za-z0-9_]*\.){0,3})(\$?[A-Za-z0-9_]*)\z", RegexOptions.Compiled);
		/// <summary>
		/// Group 2 is a partial header segment, group 3 the finished body path from $, and group 4
		/// the partial last selector.
		/// </summary>
		private static readonly Regex CapturedPrefix = new(@"\{\{[ \t]*([A-Za-z_][A-Za-z0-9_]*)\.response\.(?:headers(\.[A-Za-z0-9_-]*)|body\.(\$(?:\.[A-Za-z_][A-Za-z0-9_]*|\[(?:[0-9]+|\*|'(?:[^'\\{}]|\\.)*'|""(?:[^""\\{}]|\\.)*"")\])*)(\.[A-Za-z0-9_]*|\[[0-9*]*))\z", RegexOptions.Compiled);
		public static bool TryGetCapturedSpan(string line, int column, out int start,
			out int length, out string name, out string path)
		{
			start = length = 0;
			name = path = "";
			if (ODataSyntax.IsComment(line.TrimStart()))
			{
				return false;
			}

			var match = CapturedPrefix.Match(line[..column]);
			if (!match.Success)
			{
				return false;
			}

			name = match.Groups[1].Value;
			var locator = match.Groups[2].Success ? match.Groups[2] : match.Groups[4];
			path = match.Groups[3].Value;
			start = locator.Index;
			// The span starts at the locator's leading '.' or '['. For
			// "{{o.response.body.$.value[0].na}}" with the cursor after "na", path is "$.value[0]"
			// and the span is ".na", length 3.
			var end = column;
			while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] is '*' or '-' or '_'))
			{
				end++;
			}

			if (line[start] == '[' && end < line.Length && line[end] == ']')
			{
				end++;
			}

			length = end - start;
			return true;
		}
		public static bool TryGetSpan(string line, int column, out int start, out int length, out string qualifier)
		{
			start = length = 0;
			qualifier = "";
			if (ODataSyntax.IsComment(line.TrimStart()))
			{
				return false;
			}

			var match = Prefix.Match(line[..column]);
			if (!match.Success)
			{
				return false;
			}

			qualifier = match.Groups[1].Value;
			// Of all three-segment qualifiers, only the captured body path gets completion.
			if (qualifier.Count(c => c == '.') == 3 &&
				!qualifier.EndsWith(".response.body.", System.StringComparison.Ordinal))
			{
				return false;
			}

			start = match.Groups[2].Index;
			var end = column;
			// When nothing is typed yet, a '$' right after the cursor joins the replaced name.
			if (end == start && end < line.Length && line[end] == '$')
			{
				end++;
			}

			while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '_'))
			{
				end++;
			}

			length = end - start;
			return true;
		}

		public static System.Collections.Generic.IEnumerable<ODataCompletionItem> GetItems(
			ODataDocument document, string qualifier)
		{
			// A name shared by several requests is never offered, because it resolves to no single
			// request.
			var names = document.Requests.Where(r => r.RequestName.Length != 0)
				.GroupBy(r => r.RequestName, System.StringComparer.Ordinal)
				.Where(group => group.Count() == 1).Select(group => group.Key).ToList();
			if (qualifier.Length == 0)
			{
				foreach (var name in document.Variables.Keys)
				{
					yield return new(name, "Document variable.", ODataCompletionKind.DocumentVariable);
				}

				foreach (var name in document.EnvironmentVariables.Keys.Where(name => !document.Variables.ContainsKey(name)))
				{
					yield return new(name, "Variable from the selected environment profile.", ODataCompletionKind.EnvironmentVariable);
				}

				foreach (var builtIn in ODataBuiltInVariables.All)
				{
					yield return new(builtIn.Key, builtIn.Value.Description, ODataCompletionKind.BuiltInVariable);
				}

				foreach (var name in names.Where(name => !document.EffectiveVariables.ContainsKey(name)))
				{
					yield return new(name, "Named request. Continue with .response to reference its captured response.", ODataCompletionKind.NamedRequest);
				}

				yield break;
			}

			// A non-empty qualifier always ends in '.'. Its first segment must be a unique request
			// name, and the rest picks the next response member.
			var dot = qualifier.IndexOf('.');
			if (!names.Contains(qualifier[..dot]))
			{
				yield break;
			}

			switch (qualifier[dot..])
			{
				case ".":
					yield return new("response", "Run the named request to capture a response.", ODataCompletionKind.ResponseMember);
					break;
				case ".response.":
					yield return new("body", "The response JSON body. Continue with .$ to select values.", ODataCompletionKind.ResponseMember);
					yield return new("headers", "The response headers. Continue with a dot and a header name.", ODataCompletionKind.ResponseMember);
					break;
				case ".response.body.":
					yield return new("$", "The root of the response JSON body.", ODataCompletionKind.ResponseMember);
					break;
			}
		}
	}
}
