/*
 * Produces editor diagnostics for the whole text as absolute character ranges. Parser callbacks
 * report duplicate names and syntax errors and collect placeholder references. After environment
 * variables are applied, each reference is checked against named requests or known variables.
 * Misspellings get a single suggested replacement, and the results come back sorted by start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraneNia.OData
{
	/// <summary>
	/// Parses the current editor text and returns diagnostics for syntax,
	/// placeholders, and response selectors.
	/// </summary>
	internal static class ODataDiagnostics
	{
		public static IReadOnlyList<ODataDiagnostic> Analyze(string text,
			IReadOnlyDictionary<string, string> environmentVariables = null,
			string environmentError = null)
		{
			// Each of \r\n, \r and \n counts as one break, so parser line/column pairs convert to
			// absolute offsets.
			var lineStarts = new List<int> { 0 };
			foreach (Match line in Regex.Matches(text, @"\r\n|\r|\n"))
			{
				lineStarts.Add(line.Index + line.Length);
			}

			var diagnostics = new List<ODataDiagnostic>();
			var references = new List<(int Start, string Name)>();
			// Error lengths are clamped so that no range runs past the end of the text.
			var document = ODataDocument.Parse(text, onPlaceholder: (line, column, value) =>
			{
				foreach (Match match in ODataDocument.Variable.Matches(value))
				{
					var group = match.Groups[1];
					var name = group.Value.Trim();
					if (name.Length == 0)
					{
						continue;
					}

					// Points at the group's first non-blank character: for " foo " at index 2, 2 +
					// 5 - 4 = 3.
					int tokenOffset = group.Value.TrimStart().Length;
					references.Add((lineStarts[line] + column + group.Index + group.Length - tokenOffset, name));
				}
			}, onDuplicateRequestName: (line, column, name) => diagnostics.Add(new(
				lineStarts[line] + column, name.Length,
				"Duplicate request name '" + name + "'. Choose a unique name.")),
			onSyntaxError: (line, column, length, message) => diagnostics.Add(new(
				lineStarts[line] + column, Math.Min(length, text.Length - lineStarts[line] - column), message)),
			onParseError: (line, start, length, message) => diagnostics.Add(new(
				lineStarts[line] + start, Math.Min(length, text.Length - lineStarts[line] - start), message)));

			if (environmentVariables is not null)
			{
				// These must be set before EffectiveVariables is read below.
				document.SetEnvironmentVariables(environmentVariables);
			}

			if (environmentError is not null)
			{
				diagnostics.Add(new(0, Math.Min(1, text.Length), "Invalid odata-client.env.json: " + environmentError));
			}

			var requestNames = new HashSet<string>(document.Requests.Select(request => request.RequestName)
				.Where(name => name.Length != 0), StringComparer.Ordinal);
			var candidates = document.EffectiveVariables.Keys.Concat(ODataBuiltInVariables.All.Keys).ToArray();
			foreach (var reference in references)
			{
				if (reference.Name.Contains(".response"))
				{
					string name;
					try
					{
						// A malformed selector is flagged over the whole reference; a valid one
						// returns the request name that opens it.
						name = ODataResponseReferences.ValidateSelector(reference.Name);
					}
					catch (FormatException exception)
					{
						diagnostics.Add(new(reference.Start, reference.Name.Length, exception.Message));
						continue;
					}
					if (!requestNames.Contains(name))
					{
						diagnostics.Add(Unknown(reference.Start, name, "named request", requestNames));
					}
					continue;
				}

				if (!document.EffectiveVariables.ContainsKey(reference.Name) &&
					!ODataBuiltInVariables.All.ContainsKey(reference.Name))
				{
					diagnostics.Add(Unknown(reference.Start, reference.Name, "variable", candidates));
				}
			}
			return diagnostics.OrderBy(diagnostic => diagnostic.Start).ToArray();
		}

		private static ODataDiagnostic Unknown(int start, string name, string kind,
			IEnumerable<string> candidates)
		{
			// Taking two tells one close candidate from several, and a replacement is offered only
			// for exactly one.
			var suggestions = candidates.Where(candidate => IsClose(name, candidate))
				.Take(2).ToArray();
			return new(start, name.Length, "Unknown " + kind + " '" + name + "'.",
				suggestions.Length == 1 ? suggestions[0] : null);
		}

		/// <summary>
		/// Returns true for a case-insensitive match, or for one ordinal edit: a substitution, an
		/// adjacent swap or one extra character. With "acount" and "account", the common prefix
		/// ends at i = 2, and "ount" then matches from index 3 of the longer name.
		/// </summary>
		private static bool IsClose(string left, string right)
		{
			if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
			if (Math.Abs(left.Length - right.Length) > 1) return false;
			if (left.Length > right.Length) (left, right) = (right, left);
			int i = 0;
			while (i < left.Length && left[i] == right[i]) i++;
			if (left.Length == right.Length)
			{
				if (i == left.Length) return true;
				if (string.CompareOrdinal(left, i + 1, right, i + 1, left.Length - i - 1) == 0) return true;
				// Swap case: "nmae" and "name" differ at i = 1, the two characters are crossed,
				// and the rest "e" matches.
				return i + 1 < left.Length && left[i] == right[i + 1] && left[i + 1] == right[i] &&
					string.CompareOrdinal(left, i + 2, right, i + 2, left.Length - i - 2) == 0;
			}

			return string.CompareOrdinal(left, i, right, i + 1, left.Length - i) == 0;
		}
	}
}
