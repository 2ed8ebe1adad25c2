/*
 * Works out a single text edit for dropping an explorer item (a table, a column or a join) onto a
 * query, or for creating a new query when the document is blank. Plan parses the source, finds the
 * innermost element under the drop offset and tries, in order, to replace an attribute value and
 * then to insert a child element. InsertChild expands a self-closing target or adds a line before
 * the closing tag, copying indentation from the target's line. PlanRelationship reuses InsertChild
 * for relationship links, using the target element that Plan hands back through its out parameter.
 */
using System;
using System.Linq;
using Microsoft.Language.Xml;

namespace BraneNia.FetchXml;

/// <summary>
/// Length characters from Start are replaced with Text, and CaretOffset is counted from Start
/// within the inserted Text.
/// </summary>
internal sealed record FetchXmlExplorerDropEdit(int Start, int Length, string Text, int CaretOffset)
{
    /// <summary>
    /// A null column gives a self-closing entity element; otherwise the entity holds a single
    /// attribute child indented one extra level.
    /// </summary>
    internal static string CreateQuery(string table, string? column, string newline, string indent)
    {
        string child = column is null
            ? indent + "<entity name=\"" + table + "\" />"
            : indent + "<entity name=\"" + table + "\">" + newline
                + indent + indent + "<attribute name=\"" + column + "\" />" + newline
                + indent + "</entity>";
        return "<fetch top=\"10\">" + newline + child + newline + "</fetch>" + newline;
    }

    /// <summary>
    /// Same as the full overload, but the relationship target is discarded.
    /// </summary>
    internal static FetchXmlExplorerDropEdit? Plan(string source, int offset, FetchXmlExplorerDragItem item, string newline, string indent)
        => Plan(source, offset, item, newline, indent, out _);

    /// <summary>
    /// Plans an insert or substitution of a dropped Dataverse item.
    /// </summary>
    internal static FetchXmlExplorerDropEdit? Plan(string source, int offset, FetchXmlExplorerDragItem item, string newline, string indent, out IXmlElementSyntax? relationshipTarget)
    {
        relationshipTarget = null;
        // A table selection is an item that carries neither a column nor a join.
        bool tableSelection = item.Column is null && item.Join is null;
        // Only a table drop can fill a blank document: it replaces all of the whitespace with a
        // new query built around the item's primary column.
        if (string.IsNullOrWhiteSpace(source))
            return tableSelection ? Replace(0, source.Length, CreateQuery(item.Table, item.PrimaryColumn, newline, indent)) : null;

        XmlDocumentSyntax document = Parser.ParseText(source);
        var root = document.RootSyntax?.AsNode;
        if (root is null || document.Root?.Name != "fetch")
            return null;

        IXmlElementSyntax? element = null;
        // The predicate descends only into nodes that contain the offset, so the last element met
        // is the innermost one that encloses it.
        foreach (SyntaxNode node in root.DescendantNodesAndSelf(node => Touches(node.Span, offset)))
        {
            if (!Touches(node.Span, offset))
                continue;
            switch (node.Kind)
            {
                case SyntaxKind.XmlDeclaration:
                case SyntaxKind.XmlComment:
                case SyntaxKind.XmlCDataSection:
                    return null;
                default:
                    if (node is IXmlElementSyntax found)
                        element = found;
                    break;
            }
        }
        if (element is null)
            return null;

        // A table dropped on an entity or link-entity whose name is a logical name is exposed as a
        // relationship target, even when the method goes on to return another edit or null.
        if (tableSelection && element.Name is "entity" or "link-entity"
            && FetchXmlExplorerDragItem.IsLogicalName(element.GetAttribute("name")?.Value))
        {
            relationshipTarget = element;
        }

        FetchXmlCompletionContext? completion = FetchXmlCompletionContext.Find(document, source, offset);
        // A drop inside an attribute value either replaces that value or stops, except on an
        // entity or link-entity name, which falls through to element-level insertion.
        if (completion is { Kind: FetchXmlCompletionKind.AttributeValue } context)
        {
            string? containerKind = context.Element.NameNode.FullName;
            if (tableSelection && context.AttributeName == "name" && containerKind is "entity" or "link-entity")
                return Replace(context.Span.Start, context.Span.Length, item.Table);

            IXmlElementSyntax? entity = FindEntity(context.Element.Parent);
            // Columns replace a value only when the nearest enclosing entity or link-entity is
            // named after the item's table, and a condition or order that carries an entityname is
            // left alone.
            if (item.Column is { } column && Owns(entity, item.Table))
                if ((containerKind == "attribute" && context.AttributeName == "name")
                    || ((containerKind == "condition" || containerKind == "order")
                        && context.AttributeName == "attribute"
                        && context.Element.GetAttribute("entityname") is null))
                {
                    return Replace(context.Span.Start, context.Span.Length, column);
                }

            if (context.AttributeName != "name" || containerKind is not ("entity" or "link-entity"))
                return null;
        }

        string elementKind = element.NameNode.FullName!;
        // A table is added to fetch only when fetch has no entity and no param child yet.
        if (tableSelection && elementKind == "fetch" && !element.Elements.Any(child => child.NameNode.FullName is "entity" or "param"))
            return InsertChild(source, element, "<entity name=\"" + item.Table + "\" />", newline, indent);

        if ((elementKind == "entity" || elementKind == "link-entity") && Owns(element, item.Table))
        {
            if (item.Join is { } join)
                return InsertChild(source, element, "<link-entity name=\"" + join.Table + "\" from=\"" + join.From + "\" to=\"" + join.To + "\" />", newline, indent);
            // The attribute is skipped when an attribute with the same name already exists,
            // compared case-insensitively, so a repeated drop does nothing.
            if (item.Column is { } column && !element.Elements.Any(child => child.NameNode.FullName == "attribute"
                && string.Equals(child.GetAttribute("name")?.Value, column, StringComparison.OrdinalIgnoreCase)))
            {
                return InsertChild(source, element, "<attribute name=\"" + column + "\" />", newline, indent);
            }
        }

        if (elementKind == "filter" && item.Column is { } name && Owns(FindEntity(element.Parent), item.Table))
        {
            // The value is left empty and the caret goes between its quotes: the caret offset is
            // opening.Length, which is the position just after value=".
            string opening = "<condition attribute=\"" + name + "\" operator=\"eq\" value=\"";
            return InsertChild(source, element, opening + "\" />", newline, indent, opening.Length);
        }
        return null;
    }

    internal static FetchXmlExplorerDropEdit? PlanRelationship(string source, IXmlElementSyntax target, FetchXmlRelationshipLink link, string newline, string indent)
    {
        // The link is rejected when it is invalid or when a matching link already sits directly
        // under the target.
        if (link is null || !IsValidRelationship(link) || target.Elements.Any(child => Matches(child, link)))
            return null;

        string Opening(FetchXmlRelationshipLink part) =>
            "<link-entity name=\"" + part.Table + "\" from=\"" + part.From + "\" to=\"" + part.To + "\"";

        // The nested lines need absolute indentation, but InsertChild indents only the first line
        // of the child itself.
        string childIndent = LeadingIndent(source, target.AsNode.SpanStart) + indent;
        string opening = Opening(link);
        if (link.Child is { } child)
            opening += " intersect=\"true\">" + newline + childIndent + indent + Opening(child) + " />" + newline + childIndent + "</link-entity>";
        else
            opening += " />";
        return InsertChild(source, target, opening, newline, indent);
    }

    /// <summary>
    /// Valid means the link and its optional child both have logical names for table, from and to,
    /// and the child has no child of its own, so at most two levels are allowed.
    /// </summary>
    internal static bool IsValidRelationship(FetchXmlRelationshipLink link)
    {
        return link is not null && HasJoinColumns(link)
            && (link.Child is not { } child || child.Child is null && HasJoinColumns(child));
    }

    private static bool HasJoinColumns(FetchXmlRelationshipLink link) =>
        FetchXmlExplorerDragItem.IsLogicalName(link.Table)
        && FetchXmlExplorerDragItem.IsLogicalName(link.From)
        && FetchXmlExplorerDragItem.IsLogicalName(link.To);

    /// <summary>
    /// The comparison is ordinal and exact, unlike Owns, and a nested part must match some direct
    /// child recursively.
    /// </summary>
    internal static bool Matches(IXmlElementSyntax element, FetchXmlRelationshipLink part)
    {
        return element.Name == "link-entity"
            && element.GetAttribute("name")?.Value == part.Table
            && element.GetAttribute("from")?.Value == part.From
            && element.GetAttribute("to")?.Value == part.To
            && (part.Child is null || element.Elements.Any(child => Matches(child, part.Child)));
    }

    /// <summary>
    /// The walk starts with the element itself, so an entity passed in is returned unchanged.
    /// </summary>
    private static IXmlElementSyntax? FindEntity(IXmlElementSyntax? element)
    {
        while (element is not null)
        {
            string? kind = element.NameNode.FullName;
            if (kind is "entity" or "link-entity")
                return element;
            element = element.Parent;
        }
        return null;
    }

    /// <summary>
    /// The table name is compared case-insensitively, and a null element yields false.
    /// </summary>
    private static bool Owns(IXmlElementSyntax? element, string table)
        => string.Equals(element?.GetAttribute("name")?.Value, table, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The span is half-open, so an offset exactly at the span's end does not touch it.
    /// </summary>
    private static bool Touches(TextSpan span, int offset) => span.Start <= offset && offset < span.End;

    private static FetchXmlExplorerDropEdit? InsertChild(string source, IXmlElementSyntax target, string child, string newline, string indentUnit, int? childCaret = null)
    {
        int targetStart = target.AsNode.SpanStart;
        string targetIndent = LeadingIndent(source, targetStart);
        string childIndent = targetIndent + indentUnit;
        // Without an explicit caret, the caret lands just after the inserted child.
        int caretOffset = childCaret ?? child.Length;

        // Self-closing case: spaces before "/>" are trimmed, then "/>" is replaced by ">", the
        // indented child and a closing tag. With a newline of "\n" and a child indent of four
        // spaces, the prefix ">\n    " has length 6, so the caret is 6 plus the child offset.
        if (target is XmlEmptyElementSyntax empty && empty.SlashGreaterThanToken.Width == 2 && !empty.ContainsDiagnostics)
        {
            int end = empty.SlashGreaterThanToken.SpanStart;
            int nameEnd = empty.NameNode.Span.End;
            int insert = end;
            while (insert > nameEnd && source[insert - 1] is '\t' or ' ')
                insert--;
            string prefix = ">" + newline + childIndent;
            string replacement = prefix + child + newline + targetIndent + "</" + empty.NameNode.FullName + ">";
            return new FetchXmlExplorerDropEdit(insert, empty.SlashGreaterThanToken.Span.End - insert, replacement, prefix.Length + caretOffset);
        }

        // Tags that are malformed or have mismatched names produce no edit.
        if (target is XmlElementSyntax full && full.EndTag.GreaterThanToken.Width == 1 && full.StartTag.GreaterThanToken.Width == 1
            && full.EndTag.Name == full.Name && !full.StartTag.ContainsDiagnostics)
        {
            int insert = full.EndTag.LessThanSlashToken.SpanStart;
            int lineStart = FindLineStart(source, insert);
            // When the closing tag starts its own line after only indentation, a whole new line is
            // inserted at that line's start so the existing indentation is kept; otherwise
            // newlines are added around the child.
            if (lineStart != FindLineStart(source, targetStart) && lineStart + LeadingIndent(source, insert).Length == insert)
                return new FetchXmlExplorerDropEdit(lineStart, 0, childIndent + child + newline, childIndent.Length + caretOffset);
            return new FetchXmlExplorerDropEdit(insert, 0, newline + childIndent + child + newline + targetIndent, newline.Length + childIndent.Length + caretOffset);
        }
        return null;
    }

    /// <summary>
    /// Scans backwards to the character just after the nearest \n or \r, or to 0.
    /// </summary>
    private static int FindLineStart(string source, int offset)
    {
        while (offset > 0 && source[offset - 1] is not ('\n' or '\r'))
            offset--;
        return offset;
    }

    /// <summary>
    /// Only spaces and tabs from the line start are taken, stopping at offset.
    /// </summary>
    private static string LeadingIndent(string source, int offset)
    {
        int start = FindLineStart(source, offset);
        int end = start;
        while (end < offset && source[end] is '\t' or ' ')
            end++;
        return source.Substring(start, end - start);
    }

    /// <summary>
    /// The caret goes to the end of the replacement text.
    /// </summary>
    private static FetchXmlExplorerDropEdit Replace(int start, int length, string text) => new(start, length, text, text.Length);
}
