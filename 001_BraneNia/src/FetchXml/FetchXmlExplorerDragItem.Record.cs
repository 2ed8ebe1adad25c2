/*
 * The record part of FetchXmlExplorerDragItem: a table, optionally with a column, its primary column
 * or a join, as the explorer drag carries it and the drop planner reads it. The explorer side
 * (FromNode, WriteTo, Read) stands in FetchXmlExplorerDragItem.cs.
 */
using System.Linq;

namespace BraneNia.FetchXml;

/// <summary>
/// Value equality covers all four fields, and Join compares by value because it is also a record,
/// so two reads of the same payload are equal.
/// </summary>
internal sealed partial record FetchXmlExplorerDragItem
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

    // Logical-name vocabulary: letters, digits and underscore, non-empty.
    internal static bool IsLogicalName(string name) =>
        name is { Length: > 0 } && name.All(c => char.IsLetterOrDigit(c) || c == '_');
}
