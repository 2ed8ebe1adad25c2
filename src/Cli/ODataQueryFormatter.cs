using System;
using System.Collections.Generic;
using System.Text;

namespace BraneNia.Cli;

/// <summary>
/// Formats OData query strings, breaking each `&amp;`-separated option onto its own indented line and each
/// `$expand` option onto its own indented sub-option line.
/// </summary>
internal static class ODataQueryFormatter
{
	/// <summary>Soft wrap limit in editor columns.</summary>
	private const int LineWidth = 100;

	public static string? Format(string target, ODataUrlSyntax syntax, string baseIndent, string indent, int tabSize, string newline, int firstColumn)
	{
		int baseWidth = IndentWidth(baseIndent, tabSize);
		if (syntax.Query.Count == 0 || !HasValues(syntax.Query, target))
		{
			return null;
		}

		// A request that fits on one line stays as it is.
		if (target.Length + firstColumn + baseWidth - baseIndent.Length <= LineWidth)
		{
			return target;
		}

		ODataUrlLexer lexer = new(target, syntax.PathStart);
		ODataToken token = lexer.Next();
		while (token.Kind != default && token.Kind != ODataTokenKind.Question)
		{
			token = lexer.Next();
		}

		if (token.Kind != ODataTokenKind.Question || token.IsEncoded)
		{
			return null;
		}

		// Each break maps an offset to the indent depth of the line that starts there.
		SortedDictionary<int, int> breaks = new() { [token.Span.Start] = 1 };
		int indentWidth = IndentWidth(indent, tabSize);
		for (int k = 0; k < syntax.Query.Count; k++)
		{
			if (k > 0)
			{
				breaks[syntax.Query[k - 1].Value!.Value.End] = 1;
			}

			FormatOption(syntax.Query[k], 1);
		}

		StringBuilder result = new(target.Length);
		int consumed = 0;
		foreach ((int offset, int depth) in breaks)
		{
			result.Append(target.AsSpan(consumed, offset - consumed).TrimEnd())
				.Append(newline).Append(baseIndent);
			for (int i = 0; i < depth; i++)
			{
				result.Append(indent);
			}

			consumed = offset;
		}

		result.Append(target.AsSpan(consumed));
		string output = result.ToString();

		// Keep the result only when it parses back to the same target.
		IReadOnlyList<BraneNia.OData.ODataRequest> formatted = BraneNia.OData.ODataDocument.Parse(baseIndent + "GET " + output).Requests;
		return formatted.Count == 1 && formatted[0].Error is null && formatted[0].Target == target
			? output
			: null;

		void FormatOption(ODataQueryOption option, int level)
		{
			if (option.Kind == ODataOptionKind.Expand && option.Projection is { } projection)
			{
				foreach (ODataProjectionItem item in projection)
				{
					if (item.Group is { IsClosed: true } group)
					{
						// Put each nested option on its own line; deeper expands nest further.
						foreach (ODataQueryOption nested in group.Options)
						{
							breaks[nested.Name.Start] = level + 1;
							FormatOption(nested, level + 1);
						}

						breaks[group.Span.End] = level;
					}
				}
			}
			else if (option.Kind == ODataOptionKind.Filter && option.Expressions is [{ } filter])
			{
				// Break `and`/`or` chains when the single-line filter would overflow.
				if (filter.Span.End - option.Name.Start + baseWidth + level * indentWidth > LineWidth)
				{
					BreakLogicalExpression(filter, level + 1, breaks, target);
				}
			}
		}
	}

	/// <summary>Breaks each top-level <c>and</c>/<c>or</c> in <paramref name="filter"/> onto its own line at
	/// <paramref name="level"/>, recursing into nested boolean expressions.</summary>
	private static void BreakLogicalExpression(ODataExpression filter, int level, SortedDictionary<int, int> breaks, string target)
	{
		Stack<ODataExpression> worklist = new();
		worklist.Push(filter);
		while (worklist.TryPop(out ODataExpression? expression))
		{
			if (expression is not { Kind: ODataExpressionKind.Binary, Left: { } left, Right: { } right }
				|| !(expression.Head.Slice(target).SequenceEqual("and") || expression.Head.Slice(target).SequenceEqual("or")))
			{
				continue;
			}

			// Break only where a space precedes the operator.
			if (expression.Head.Start > 0 && target[expression.Head.Start - 1] == ' ')
			{
				breaks[expression.Head.Start] = level;
			}

			worklist.Push(right);
			worklist.Push(left);
		}
	}

	private static bool HasValues(IReadOnlyList<ODataQueryOption> options, string target)
	{
		foreach (ODataQueryOption option in options)
		{
			if (option.Value is not { } valueSpan || valueSpan.Slice(target).Trim().IsEmpty)
			{
				return false;
			}

			if (option.Projection is not null)
			{
				foreach (ODataProjectionItem item in option.Projection)
				{
					if (item.Group is { } group && (!group.IsClosed || !HasValues(group.Options, target)))
					{
						return false;
					}
				}
			}
		}

		return true;
	}

	private static int IndentWidth(string indent, int tabSize)
	{
		int width = 0;
		foreach (char c in indent)
		{
			width += c == '\t' ? tabSize - width % tabSize : 1;
		}

		return width;
	}
}
