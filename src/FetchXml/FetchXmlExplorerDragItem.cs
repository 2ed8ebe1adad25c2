/*
 * Turns an explorer tree node into a drag payload that names a table, a column of a table, or a
 * join built from a relationship, and reads such payloads back. FromNode checks the names and
 * builds the item. WriteTo stores it as six tab-separated fields under Format. Read splits those
 * fields, checks them again and rebuilds the item, returning null for anything malformed. An item
 * from FromNode or Read carries Table plus at most one of Column, PrimaryColumn or Join.
 */
using System;
using System.Linq;
using System.Windows;
using BraneNia.DataverseExplorer.Models;

namespace BraneNia.FetchXml;

/// <summary>
/// Value equality covers all four fields, and Join compares by value because it is also a record,
/// so two reads of the same payload are equal.
/// </summary>
internal sealed record FetchXmlExplorerDragItem
{
    private readonly string _table;
    private readonly string _column;
    private readonly string _primaryColumn;
    private readonly FetchXmlJoin _join;

    /// <summary>
    /// With-expressions use this to copy every field before the init setters overwrite the ones
    /// named.
    /// </summary>
    private FetchXmlExplorerDragItem(FetchXmlExplorerDragItem original)
    {
        _table = original._table;
        _column = original._column;
        _primaryColumn = original._primaryColumn;
        _join = original._join;
    }

    public FetchXmlExplorerDragItem(
        string Table,
        string Column = null,
        string PrimaryColumn = null,
        FetchXmlJoin Join = null)
    {
        _table = Table;
        _column = Column;
        _primaryColumn = PrimaryColumn;
        _join = Join;
    }

    public string Table
    {
        get => _table;
        init => _table = value;
    }

    public string Column
    {
        get => _column;
        init => _column = value;
    }

    public string PrimaryColumn
    {
        get => _primaryColumn;
        init => _primaryColumn = value;
    }

    public FetchXmlJoin Join
    {
        get => _join;
        init => _join = value;
    }

    public void Deconstruct(out string Table, out string Column, out string PrimaryColumn, out FetchXmlJoin Join)
    {
        Table = this.Table;
        Column = this.Column;
        PrimaryColumn = this.PrimaryColumn;
        Join = this.Join;
    }

    /// <summary>
    /// Read finds a payload only under this key, so it must match the key WriteTo sets.
    /// </summary>
    internal const string Format = "BraneNia.DataverseExplorer.FetchXml";

    // Null when the node is not a table, column or usable relationship node,
    // or when its names are not logical names - the drag is refused.
    internal static FetchXmlExplorerDragItem FromNode(ExplorerNodeBase node)
    {
        // The owner table of a column or relationship is the node's grandparent, so such a node
        // that is not two levels under a TableNode is refused. A table drag carries its primary
        // column, a column drag its column name, and a relationship drag a join.
        return node switch
        {
            TableNode table when IsLogicalName(table.LogicalName)
                    => new FetchXmlExplorerDragItem(table.LogicalName, PrimaryColumn: PrimaryColumnFor(table)),
            TableColumnNode column when node.Parent is { Parent: TableNode owner }
                    && IsLogicalName(owner.LogicalName) && IsLogicalName(column.LogicalName)
                    => new FetchXmlExplorerDragItem(owner.LogicalName, column.LogicalName),
            TableRelationshipNode relation when node.Parent is { Parent: TableNode owner }
                    && IsLogicalName(owner.LogicalName)
                    && GetJoin(owner.LogicalName, relation) is { } join
                    => new FetchXmlExplorerDragItem(owner.LogicalName, Join: join),
            _ => null,
        };
    }

    // PrimaryNameAttribute when it is a logical name, else PrimaryIdAttribute;
    // null when neither is.
    internal static string PrimaryColumnFor(TableNode table)
    {
        if (IsLogicalName(table.PrimaryNameAttribute))
            return table.PrimaryNameAttribute;
        return IsLogicalName(table.PrimaryIdAttribute) ? table.PrimaryIdAttribute : null;
    }

    // Logical-name vocabulary: letters, digits and underscore, non-empty.
    internal static bool IsLogicalName(string name) =>
        name is { Length: > 0 } && name.All(c => char.IsLetterOrDigit(c) || c == '_');

    // The joined entry, or null when the relationship is unusable.
    // Many-To-One joins the referenced table on referenced attribute =
    // referencing attribute; One-To-Many joins the referencing table on
    // referencing attribute = referenced attribute. Anything else
    // (Many-To-Many) yields null.
    private static FetchXmlJoin GetJoin(string owner, TableRelationshipNode relation)
    {
        // Values that are not logical names are dropped, not emitted.
        var referenced = relation.ReferencedEntity;
        var referencedAttribute = relation.ReferencedAttribute;
        var referencing = relation.ReferencingEntity;
        var referencingAttribute = relation.ReferencingAttribute;
        if (referenced is null || referencedAttribute is null
            || referencing is null || referencingAttribute is null
            || !IsLogicalName(referenced) || !IsLogicalName(referencedAttribute)
            || !IsLogicalName(referencing) || !IsLogicalName(referencingAttribute))
            return null;
        // Example: owner contact, Many-To-One with referencing contact.parentcustomerid and
        // referenced account.accountid gives join table account, From accountid, To
        // parentcustomerid. The owner is matched case-insensitively, and if it is not on the
        // expected side the result is null.
        return relation.RelationType switch
        {
            "Many-To-One" when StringComparer.OrdinalIgnoreCase.Equals(owner, referencing)
                    => new FetchXmlJoin(referenced, referencedAttribute, referencingAttribute),
            "One-To-Many" when StringComparer.OrdinalIgnoreCase.Equals(owner, referenced)
                    => new FetchXmlJoin(referencing, referencingAttribute, referencedAttribute),
            _ => null,
        };
    }

    // Tab-separated payload; field order must match Read.
    internal void WriteTo(DataObject data) =>
        data.SetData(Format, string.Join("\t", Table, Column, PrimaryColumn,
            Join?.Table, Join?.From, Join?.To), false);

    // Fields outside the logical-name vocabulary refuse the drag.
    internal static FetchXmlExplorerDragItem Read(IDataObject data)
    {
        // GetData is called without conversion, so only a string stored under Format is accepted
        // and any other payload returns null.
        if (data.GetData(Format, false) is not string raw) return null;
        // string.Join in WriteTo turns null fields into empty strings, so a payload from WriteTo
        // always splits into six fields, e.g. a column drag is "account\tname\t\t\t\t".
        var fields = raw.Split('\t');
        // Table is required, and every other field must be empty or a logical name.
        if (fields.Length != 6 || !IsLogicalName(fields[0])
                || fields.Any(field => field.Length > 0 && !IsLogicalName(field)))
            return null;
        // Patterns are tried in order: a column alone, then a table with or without a primary
        // column (empty becomes null), then a full join. Mixed or partial shapes, such as a column
        // plus a join or a join missing From, return null. For example, "account\t\t\t\t\t" yields
        // a table item whose PrimaryColumn is null.
        return fields switch
        {
            [var table, { Length: > 0 } column, "", "", "", ""] => new FetchXmlExplorerDragItem(table, column),
            [var table, "", var primary, "", "", ""] => new FetchXmlExplorerDragItem(table, PrimaryColumn: primary.Length > 0 ? primary : null),
            [var table, "", "", { Length: > 0 } joinTable, { Length: > 0 } from, { Length: > 0 } to] => new FetchXmlExplorerDragItem(table, Join: new FetchXmlJoin(joinTable, from, to)),
            _ => null,
        };
    }
}
