/*
 * Computes the indentation for a new line that continues a GET request's target, or returns null
 * so the editor keeps its default. It reparses the current request block and takes request and
 * query alignments from where the target parts sit. It then picks an indent from the first typed
 * character and keeps it only if ODataSyntax accepts the continuation.
 */
using System;
using System.Text;

namespace BraneNia.OData
{
	/// <summary>Continues query options on a new editor line.</summary>
	internal static class ODataContinuationIndent
	{
		public static string GetIndentation(Func<int, string> getLine, int line, string indent)
		{
			if (line <= 0)
			{
				return null;
			}

			var prior = getLine(line - 1);
			if (string.IsNullOrWhiteSpace(prior))
			{
				return null;
			}

			var start = line - 1;
			while (start > 0 && !ODataSyntax.IsHeading(getLine(start).TrimStart()))
			{
				start--;
			}

			var source = new StringBuilder();
			for (int l = start; l < line; l++)
			{
				source.AppendLine(getLine(l));
			}

			string target = null;
			var parts = System.Array.Empty<ODataTargetPart>();
			ODataDocument.Parse(source.ToString(), null, null, null, null, null, null,
				(_, method, url, targetParts) =>
				{
					if (method == "GET" && targetParts[^1].Line == line - start - 1)
					{
						target = url;
						parts = targetParts;
					}
				});
			if (target is null)
			{
				return null;
			}

			int first = start + parts[0].Line;
			string firstLine = getLine(first);
			var firstPart = parts[0];
			// Continuation applies only when nothing follows the target's first part on its line.
			if (firstLine[(firstPart.Column + firstPart.Length)..].Trim().Length != 0)
			{
				return null;
			}

			string requestIndent = LeadingWhitespace(firstLine);
			string queryIndent = null;
			for (int i = 1; i < parts.Length; i++)
			{
				var part = parts[i];
				char separator = target[part.Offset];
				if (separator is '&' or '?')
				{
					queryIndent = getLine(start + part.Line)[..part.Column];
				}
			}

			string typed = getLine(line).TrimStart();
			bool hasQuery = ODataSyntax.HasTargetQuery(target);
			if (typed.Length == 0)
			{
				// An empty new line is judged as if it began with '?', or with plain text once the
				// target already has a query.
				typed = hasQuery ? "column" : "?";
			}

			string queryContinuation = queryIndent ?? requestIndent;
			string priorIndent = LeadingWhitespace(prior);
			// For "GET accounts" at column zero with no query, a '?' line gets "" plus one indent
			// unit.
			string indentation = typed[0] switch
			{
				'&' => queryIndent ?? requestIndent + indent,
				'?' => queryIndent ?? requestIndent + indent,
				')' when queryContinuation.Length > 0 => queryContinuation,
				_ => priorIndent.Length > queryContinuation.Length
					? priorIndent : queryContinuation + indent,
			};
			var last = parts[^1];
			var tail = target.Substring(last.Offset, last.Length);
			if (!ODataSyntax.TryContinueTarget(tail, typed, indentation.Length,
				queryContinuation.Length, hasQuery, out _, out _))
			{
				return null;
			}

			return indentation;
		}

		public static int Columns(string indent, int tabSize)
		{
			int columns = 0;
			foreach (char character in indent)
			{
				// A tab advances to the next multiple of tabSize, so " \t" with tabSize 4 is 4
				// columns; tabSize 0 throws on a tab.
				columns += character == '\t' ? tabSize - (columns % tabSize) : 1;
			}

			return columns;
		}

		private static string LeadingWhitespace(string line)
		{
			return line[..(line.Length - line.TrimStart().Length)];
		}
	}
}
