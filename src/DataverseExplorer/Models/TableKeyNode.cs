/*
 * An alternate key of a table; its parent is the table's Keys folder. ODataKeyColumns are the key's
 * columns, which an OData drag turns into a key segment.
 */
namespace BraneNia.DataverseExplorer.Models
{
    internal sealed class TableKeyNode : ExplorerNodeBase
    {
        public string[] ODataKeyColumns { get; set; }
    }
}
