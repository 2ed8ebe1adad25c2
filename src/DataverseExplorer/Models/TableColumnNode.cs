/*
 * A column of a table; its parent is the table's Columns folder.
 */
namespace BraneNia.DataverseExplorer.Models
{
    internal sealed class TableColumnNode : ExplorerNodeBase
    {
        public string LogicalName { get; set; }
    }
}
