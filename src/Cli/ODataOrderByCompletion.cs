/*
 * Completes $orderby terms, both in the top-level query and in the options of an $expand item.
 * Find locates the $orderby holding the caret, and Build picks the term being typed and records
 * the expansion path, any navigation receiver before a slash and all terms. GetItems later binds
 * these against the schema to reach an entity shape and offers its columns, leaving out those
 * other terms already sort by. GetDirectionItems separately offers asc and desc after a finished
 * term.
 */
using System;
using System.Collections.Generic;

namespace BraneNia.Cli;

internal readonly record struct ODataOrderByCompletion(
    ODataUrlSyntax Syntax,
    int RootIndex,
    ODataPathSegment[] Expansion,
    ODataExpression? Receiver,
    ODataExpression[] Terms,
    ODataExpression? ActiveTerm
)
{
    /// <summary>
    /// Inside $expand only one level of item options is searched, and only groups that
    /// AllowsOrderBy accepts.
    /// </summary>
    public static ODataCompletionContext? Find(ODataUrlSyntax syntax, string text, int rootIndex, int offset)
    {
        foreach (var option in syntax.Query)
        {
            if (option.Value is not { } value || !value.ContainsCaret(offset))
                continue;
            if (option.Kind is ODataOptionKind.OrderBy)
                return Build(option, [], text, syntax, rootIndex, offset);
            if (option.Kind is not ODataOptionKind.Expand)
                continue;
            foreach (var item in option.Projection ?? [])
            {
                if (item.Path.Length == 0)
                    continue;
                if (item.Group is not { } group
                    || !group.Span.ContainsCaret(offset)
                    || !AllowsOrderBy(text, item, group))
                    continue;
                foreach (var nested in group.Options)
                {
                    if (nested.Kind is ODataOptionKind.OrderBy)
                        return Build(nested, item.Path, text, syntax, rootIndex, offset);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Refuses ordering when the expanded path ends in $ref or $count, or when the item's options
    /// contain their own $expand.
    /// </summary>
    public static bool AllowsOrderBy(string text, ODataProjectionItem item, ODataOptionGroup group)
    {
        var last = item.Path[^1].Name.Slice(text);
        if (ODataUrlSyntax.TextEquals(last, "$ref") || ODataUrlSyntax.TextEquals(last, "$count"))
            return false;
        return Array.Exists(group.Options, option => option.Kind is ODataOptionKind.Expand) is false;
    }

    static ODataCompletionContext? Build(
        ODataQueryOption option,
        ODataPathSegment[] expansion,
        string text,
        ODataUrlSyntax syntax,
        int rootIndex,
        int offset)
    {
        if (option.Value is not { } value || !value.ContainsCaret(offset) || option.Expressions is not { } expressions)
            return null;
        foreach (var expression in expressions)
        {
            var item = SortExpression(expression, text);
            // An empty term counts only when the first token the lexer reads from the caret starts
            // where that term starts; the replacement is then empty at the caret.
            if (item is { Kind: ODataExpressionKind.Missing }
                && offset <= item.Span.Start
                && new ODataUrlLexer(text.AsSpan(), offset).Next().Span.Start == item.Span.Start)
                return Context(new(offset, offset), null, expression);
            if (item.Kind is ODataExpressionKind.Name && item.Head.ContainsCaret(offset))
                return Context(item.Head, null, expression);
            // For receiver/name the caret must lie after the member's head and no later than the
            // end of the right name; before that name starts it inserts at the caret, otherwise it
            // replaces the name.
            if (item is { Kind: ODataExpressionKind.Member, Left: { } receiver, Right: { Kind: ODataExpressionKind.Name or ODataExpressionKind.Missing } right }
                && offset >= item.Head.End
                && offset <= right.Head.End)
                return Context(offset < right.Head.Start ? new(offset, offset) : right.Head, receiver, expression);
        }
        return null;

        ODataCompletionContext Context(UrlSpan replacement, ODataExpression? receiver, ODataExpression activeTerm)
        {
            return new(replacement, null, OrderBy: new(syntax, rootIndex, expansion, receiver, expressions, activeTerm));
        }
    }

    /// <summary>
    /// The path and expansion must bind to a collection; a receiver is bound against one element of
    /// it and must give a single value. Any binding error yields no items.
    /// </summary>
    public QueryCompletion[] GetItems(DataverseODataSchema schema, string text, ReadOnlySpan<char> prefix, UrlSpan replacement)
    {
        var binding = new ODataSchemaBinding(schema, text);
        if (binding.BindPath(Syntax, RootIndex, Syntax.Path.Count, out var current) is not null
            || binding.BindSegments(Expansion, 0, Expansion.Length, ref current) is not null
            || current is not { IsCollection: true } collection)
            return [];
        if (Receiver is { } receiver)
        {
            if (binding.BindExpression(collection with { IsCollection = false }, receiver, out current) is not null
                || current is not { IsCollection: false })
                return [];
        }

        if (current is not { } resolved || schema.GetShape(resolved.Type) is not { } shape)
            return [];
        return ODataCompletionContext.GetColumnItems(shape.Columns, prefix, replacement, GetUsedColumns(text));
    }

    /// <summary>
    /// With a receiver only other terms of the form receiver/name with a matching decoded receiver
    /// count; without one only plain names count. For name,revenue desc,na with the caret in the
    /// third term, the set is name and revenue.
    /// </summary>
    HashSet<string>? GetUsedColumns(string text)
    {
        if (Terms.Length <= 1) return null;

        var receiver = Receiver is null ? null
            : Uri.UnescapeDataString(Receiver.Span.Slice(text).ToString());
        HashSet<string>? result = null;
        foreach (var term in Terms)
        {
            if (ReferenceEquals(term, ActiveTerm))
                continue;
            ODataExpression? member = SortExpression(term, text);
            if (member is { Kind: ODataExpressionKind.Member, Left: { }
                expected, Right: { } actual
            } &&
                receiver is not null && string.Equals(Uri.UnescapeDataString(expected.Span.Slice(text).ToString()), receiver, StringComparison.OrdinalIgnoreCase))
                member = actual;
            else if (receiver is not null)
                continue;
            if (member.Kind is ODataExpressionKind.Name)
                (result ??= new(StringComparer.OrdinalIgnoreCase)).Add(Uri.UnescapeDataString(member.Head.Slice(text).ToString()));
        }

        return result;
    }

    public static QueryCompletion[] GetDirectionItems(string text, ODataQueryOption option, int offset)
    {
        if (option.Expressions is not { } expressions)
            return [];
        foreach (var expression in expressions)
        {
            var item = SortExpression(expression, text);
            if (item.Kind is ODataExpressionKind.Missing || offset <= item.Span.End)
                continue;
            var token = new ODataUrlLexer(text.AsSpan(), item.Span.End).Next();
            // The token after the term must not start right at its end, so a separator is needed;
            // a word holding the caret is replaced, while a closing or separating token or the end
            // with the caret at or before it gets an insertion at the caret.
            if (token.Span.Start != item.Span.End
                && token.Kind switch
                {
                    ODataTokenKind.Word when token.Span.ContainsCaret(offset) => token.Span,
                    ODataTokenKind.End or ODataTokenKind.Close or ODataTokenKind.Ampersand
                        or ODataTokenKind.Fragment or ODataTokenKind.Semicolon or ODataTokenKind.Comma
                        when offset <= token.Span.Start => new UrlSpan(offset, offset),
                    _ => (UrlSpan?)null,
                } is { } directionReplacement)
            {
                var prefix = text.AsSpan(directionReplacement.Start, offset - directionReplacement.Start);
                var items = new List<QueryCompletion>(capacity: 2);
                // The typed text filters both words case-insensitively: name d with the caret
                // after d offers only desc, and an empty prefix offers both.
                if ("asc".AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    items.Add(new("asc", "Sort ascending", directionReplacement, "asc"));
                if ("desc".AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    items.Add(new("desc", "Sort descending", directionReplacement, "desc"));
                return [.. items];
            }
        }
        return [];
    }

    /// <summary>
    /// Compared after percent-decoding, so a term whose unary head reads %61sc also counts as asc.
    /// </summary>
    internal static ODataExpression? SortExpression(ODataExpression? item, string text)
    {
        return item is { Kind: ODataExpressionKind.Unary, Left: { } operand }
        && (ODataUrlSyntax.TextEquals(item.Head.Slice(text), "asc") || ODataUrlSyntax.TextEquals(item.Head.Slice(text), "desc"))
            ? operand : item;
    }
}
