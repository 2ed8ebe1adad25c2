/*
 * Works out which completion an OData request URL needs at a caret offset and returns the context
 * that ODataCompletionContext.GetItems expands into items. ODataServiceRoot first finds where the
 * resource segments begin. FindContext then tries the resource name, its argument list,
 * operations, $filter and $orderby in turn. For single-segment paths it falls back to $select and
 * $expand, and it recurses through nested expand options while it builds up the navigation path.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BraneNia.Cli;

static class ODataSemanticCompletion
{
    public static ODataCompletionContext? FindContext(ODataUrlSyntax syntax, string target, int offset, Uri organizationUrl, string method = "GET")
    {
        if (!ODataServiceRoot.TryLocate(syntax, target, organizationUrl, out var rootIndex, out var rootStart) ||
            offset < rootStart) // after /api/data/vX/
            return null;

        // When the URL holds only root segments, completion is offered only at the root itself
        // with no query, as an empty span that lists entity sets and operations.
        if (syntax.Path.Count == rootIndex)
        {
            if (offset != rootStart || syntax.Query.Count != 0)
                return null;

            return new(new UrlSpan(rootStart, rootStart), null);
        }

        var resourceSegment = syntax.Path[rootIndex];
        var context = resourceSegment.Name;
        if (!IsIdentifier(context.Slice(target)))
            return null;

        // The end bound is inclusive, so a caret just after the last typed character still
        // replaces the name.
        if (offset >= context.Start && offset <= context.End)
            return new(context, null, false, null, null, null, resourceSegment.Arguments.HasValue);

        // Function, entity set, or singleton argument list.

        if (ODataArgumentCompletion.Find(target, offset, resourceSegment) is { } argumentCompletion)
            return new(argumentCompletion.Replacement, context.Slice(target).ToString(), false, null, argumentCompletion);

        if (ODataOperationCompletion.IsGet(method) &&
            ODataOperationCompletion.FindValue(syntax, target, offset, rootIndex, rootIndex) is { } valueContext)
            return valueContext;

        if (ODataOperationCompletion.SupportsMethod(method) &&
            ODataOperationCompletion.FindBound(syntax, target, offset, rootIndex) is { } boundContext)
            return boundContext;

        // Filter completion inserts at the caret instead of replacing a span.
        if (ODataFilterCompletion.Find(syntax, target, rootIndex, offset) is { } filterContext)
            return new(new UrlSpan(offset, offset), null, Filter: filterContext);

        if (ODataOrderByCompletion.Find(syntax, target, rootIndex, offset) is { } orderByContext)
            return orderByContext;


        if (syntax.Path.Count != rootIndex + 1)
            return null;

        return FindProjection(target, syntax.Query, offset, context.Slice(target).ToString(), []);
    }
    /// <summary>
    /// In $expand, the item under the caret either completes as a navigation name or, when the
    /// caret lies inside its parenthesized options, recurses with the expansion path extended. For
    /// example, $expand=a($select=b|) recurses with expansion [a]. A $ref or $count segment ends
    /// the search with no context.
    /// </summary>
    static ODataCompletionContext? FindProjection(string target, IReadOnlyList<ODataQueryOption> options, int offset, string entity, ODataPathSegment[] expansion)
    {
        for (var i = 0; i < options.Count; i++)
        {
            if (options[i].Value is not { } parameter ||
                !parameter.ContainsCaret(offset) ||
                options[i].Projection is not { } list)
                continue;

            if (options[i].Kind is ODataOptionKind.Select && FindColumn(target, list, offset) is { } column)
                return new(column, entity, Expansion: expansion, SelectedColumns: list);

            if (options[i].Kind is ODataOptionKind.Expand)
            {
                for (var j = 0; j < list.Length; j++)
                {
                    var item = list[j];
                    if (!item.Span.ContainsCaret(offset))
                        continue;

                    if (GetSimpleName(item, target, offset) is { } name)
                        return new(name, entity, Expand: true, expansion);

                    if (item.Path is not { Length: > 0 } ||
                    item.Group is not { } group ||
                    !group.Span.ContainsCaret(offset))
                        continue;

                    var expandedSegment = item.Path[^1].Name.Slice(target);
                    if (ODataUrlSyntax.TextEquals(expandedSegment, "$ref") ||
                        ODataUrlSyntax.TextEquals(expandedSegment, "$count"))
                        return null;

                    return FindProjection(target, group.Options, offset, entity, [.. expansion, .. item.Path]);
                }
            }
        }
        return null;
    }
    static UrlSpan? FindColumn(string target, ODataProjectionItem[] list, int offset)
    {
        for (var i = 0; i < list.Length; i++)
        {
            if (list[i].Span.ContainsCaret(offset) &&
                list[i].Group is null)
                return GetSimpleName(list[i], target, offset);
        }
        return null;
    }
    static UrlSpan? GetSimpleName(ODataProjectionItem item, string target, int offset)
    {
        // empty select item -> $select=
        if (item.Path.Length == 0 && item.Group is null)
        {
            // Whitespace counts as empty, as after a trailing comma, so completion inserts at the
            // caret.
            if (item.Span.Slice(target).Trim().IsEmpty)
                return new UrlSpan(offset, offset);
        }
        // Only a single-segment path gives a name.
        if (item.Path is not [var last])
            return null;

        var name = last.Name;
        if (!name.ContainsCaret(offset) || !IsIdentifier(name.Slice(target)))
            return null;

        return name;
    }
    /// <summary>
    /// An empty span passes, since the loop never runs.
    /// </summary>
    static bool IsIdentifier(ReadOnlySpan<char> value)
    {
        for (var i = 0; i < value.Length; i++)
        {
            if (!IsIdentifierCharacter(value[i]))
                return false;
        }
        return true;
    }
    static bool IsIdentifierCharacter(char character)
    {
        return char.IsAsciiLetterOrDigit(character) || character is '_';
    }
}

static class ODataServiceRoot
{
    /// <summary>
    /// Sets start to where resource segments begin and index to the number of path segments before
    /// them. For example, /api/data/v9.2/accounts gives start 15 and index 3, while /accounts gives
    /// start 1 and index 0. Any authority before the path must match the organization's authority,
    /// ignoring case, and only v9.2 is accepted under /api/data/.
    /// </summary>
    public static bool TryLocate(
        ODataUrlSyntax syntax,
        string target,
        Uri organizationUrl,
        out int index,
        out int start)
    {
        start = syntax.PathStart;
        index = 0;

        var suffix = target.AsSpan(start);

        if (start > 0 && 
            !target.AsSpan(0, start).Equals( // URL authority
                organizationUrl.GetLeftPart(UriPartial.Authority).AsSpan(),
                StringComparison.OrdinalIgnoreCase))
            return false;

        if (suffix.StartsWith("/api/data/", StringComparison.Ordinal))
        {
            if (!suffix.StartsWith("/api/data/v9.2/", StringComparison.Ordinal))
                return false;

            start += "/api/data/v9.2/".Length;
            index = 3; // /api | /data | /vX.Y
        }
        else if (suffix.StartsWith("/".AsSpan()))
        {
            start += 1;
        }
        else if (start > 0)
        {
            return false;
        }
        return true;
    }
}
