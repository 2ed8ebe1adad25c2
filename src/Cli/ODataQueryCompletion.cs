/*
 * Completes OData query option names at a caret position. GetItems parses the target unless a
 * syntax is supplied, then walks the top-level options. A caret inside an `$expand` value recurses
 * into the matching nested group, which uses a narrower keyword list. A caret inside an `$orderby`
 * value is handed to ordering completion. A caret on an option name yields every keyword that
 * matches the typed prefix and is not already used by another option.
 */
using System;
using System.Collections.Generic;

namespace BraneNia.Cli;

/// <summary>
/// Offers completion for OData query option names in a URL's query string; e.g. `$select`, `$filter`, `$expand` and
/// `$orderby`.
/// </summary>
internal static class ODataQueryCompletion
{
	/// <summary>Returns the completion items for the caret at <paramref name="offset"/> within <paramref name="target"/>;
	/// empty when other URL completion applies.</summary>
	public static QueryCompletion[] GetItems(string target, int offset, ODataUrlSyntax? syntax = null)
	{
		// The unsigned cast rejects a negative offset and one past the end in a single comparison,
		// while an offset equal to the length is allowed for a caret at the end.
		if ((uint)offset > (uint)target.Length)
		{
			return [];
		}

		syntax ??= ODataUrlSyntax.Parse(target);
		return GetOptions(target, offset, syntax.Query, Options);
	}

	private static QueryCompletion[] GetOptions(
		string target, int offset, IReadOnlyList<ODataQueryOption> options,
		(string Keyword, string Detail)[] candidates, bool insideExpand = false)
	{
		for (int k = 0; k < options.Count; k++)
		{
			ODataQueryOption option = options[k];
			// Values are checked before names, so a caret inside a value never gets option-name
			// items.
			if (option.Value is { } valueSpan && valueSpan.ContainsCaret(offset))
			{
				// A first-level `$expand` passes allowOrderBy as true, but an `$expand` nested in
				// another passes false because insideExpand is then set.
				return option.Kind switch
				{
					ODataOptionKind.Expand => GetExpandOption(target, option.Projection!, offset, !insideExpand),
					ODataOptionKind.OrderBy when Array.IndexOf(candidates, OrderBy) >= 0 => ODataOrderByCompletion.GetDirectionItems(target, option, offset),
					_ => [],
				};
			}

			// The name range includes its End, so a caret just after "$se" still completes that
			// name.
			if (offset < option.Name.Start || offset > option.Name.End)
			{
				continue;
			}

			// A whitespace-only name becomes an empty span at the caret, so accepting an item
			// inserts text rather than replacing the whitespace.
			UrlSpan span = ReplacementSpan(option.Name, target, offset);
			ReadOnlySpan<char> spanText = span.Slice(target);
			if (!IsKeywordName(spanText))
			{
				return [];
			}

			// For example, a span "$sel" starting at 10 with the caret at 13 gives the prefix
			// "$se".
			ReadOnlySpan<char> prefix = spanText[..(offset - span.Start)];
			List<QueryCompletion> items = [];
			foreach ((string keyword, string detail) in candidates)
			{
				// IsUsed skips the option under the caret, so the keyword being edited stays
				// offered while keywords of other options are dropped.
				if (HasPrefix(keyword, prefix) && !IsUsed(keyword, k))
				{
					// "=" is added only when the option has no value yet, so "$fi" becomes
					// "$filter=".
					items.Add(new(keyword, detail, span, option.Value is null ? keyword + "=" : keyword));
				}
			}

			return [.. items];
		}

		return [];

		bool IsUsed(string candidate, int active)
		{
			for (int j = 0; j < options.Count; j++)
			{
				if (j != active && ODataUrlSyntax.TextEquals(options[j].Name.Slice(target), candidate))
				{
					return true;
				}
			}

			return false;
		}
	}

	private static QueryCompletion[] GetExpandOption(string target, ODataProjectionItem[] projection, int offset, bool allowOrderBy)
	{
		if (projection is not null)
		{
			foreach (ODataProjectionItem item in projection)
			{
				if (item.Path.Length > 0 && item.Group is { } group && group.Span.ContainsCaret(offset))
				{
					// A group after a `$ref` or `$count` segment offers only `$filter`.
					ReadOnlySpan<char> relation = item.Path[^1].Name.Slice(target);
					return GetOptions(target, offset, group.Options,
						ODataUrlSyntax.TextEquals(relation, "$ref") || ODataUrlSyntax.TextEquals(relation, "$count") ? TerminalExpandOptions
							: allowOrderBy && ODataOrderByCompletion.AllowsOrderBy(target, item, group) ? SortableExpandOptions
							: ExpandOptions, true);
				}
			}
		}

		return [];
	}

	private static UrlSpan ReplacementSpan(UrlSpan span, string text, int offset)
		=> span.Slice(text).Trim().IsEmpty ? new(offset, offset) : span;

	private static bool IsKeywordName(ReadOnlySpan<char> text)
	{
		if (text.IsEmpty)
		{
			// Replacing an empty token inserts the option without consuming the following option.
			return true;
		}

		// The lexer returns each character with its width, so index advances by that width rather
		// than by one.
		if (ODataUrlLexer.ReadCharacter(text, 0, out int index) != '$')
		{
			return false;
		}

		while (index < text.Length)
		{
			char next = ODataUrlLexer.ReadCharacter(text, index, out int width);
			// Only lowercase ASCII letters may follow the '$', so "$Top" gets no items.
			if (next is < 'a' or > 'z')
			{
				return false;
			}

			index += width;
		}

		return true;
	}

	private static bool HasPrefix(string keyword, ReadOnlySpan<char> prefix)
	{
		int keywordIndex = 0;
		for (int index = 0; index < prefix.Length;)
		{
			// A prefix longer than the keyword fails here before keyword is indexed past its end.
			if (keywordIndex == keyword.Length
				|| ODataUrlLexer.ReadCharacter(prefix, index, out int width) != keyword[keywordIndex++])
			{
				return false;
			}

			index += width;
		}

		return true;
	}

	private static readonly (string Keyword, string Detail) Select = ("$select", "Choose which columns to return");
	private static readonly (string Keyword, string Detail) Filter = ("$filter", "Limit which rows are returned");
	private static readonly (string Keyword, string Detail) Expand = ("$expand", "Include related records");
	private static readonly (string Keyword, string Detail) OrderBy = ("$orderby", "Sort the results");
	private static readonly (string Keyword, string Detail)[] Options =
	[
		Select,
		Filter,
		Expand,
		OrderBy,
		("$top", "Limit the number of results"),
		("$count", "Include the total row count"),
		("$apply", "Group or aggregate the results"),
	];
	/// <summary>
	/// These lists bound nested expand groups: no `$top`, `$count` or `$apply`, and `$orderby` only
	/// in the sortable list.
	/// </summary>
	private static readonly (string Keyword, string Detail)[] ExpandOptions = [Select, Filter, Expand];
	private static readonly (string Keyword, string Detail)[] SortableExpandOptions = [Select, Filter, Expand, OrderBy];
	private static readonly (string Keyword, string Detail)[] TerminalExpandOptions = [Filter];
}
