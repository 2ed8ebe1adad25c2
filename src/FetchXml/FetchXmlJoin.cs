/*
 * Holds a join target: Table is the table to join, From is its column and To is the owning table's
 * column, as GetJoin and Read build it.
 */
namespace BraneNia.FetchXml;

internal sealed record FetchXmlJoin
{
    private readonly string _table;
    private readonly string _from;
    private readonly string _to;

    /// <summary>
    /// With-expressions use this copy constructor, and it copies all three fields.
    /// </summary>
    private FetchXmlJoin(FetchXmlJoin original)
    {
        _table = original._table;
        _from = original._from;
        _to = original._to;
    }

    public FetchXmlJoin(string Table, string From, string To)
    {
        _table = Table;
        _from = From;
        _to = To;
    }

    public string Table
    {
        get => _table;
        init => _table = value;
    }

    public string From
    {
        get => _from;
        init => _from = value;
    }

    public string To
    {
        get => _to;
        init => _to = value;
    }

    public void Deconstruct(out string Table, out string From, out string To)
    {
        Table = this.Table;
        From = this.From;
        To = this.To;
    }
}
