/*
 * A Dataverse table in the explorer; its children are the Columns, Relationships and Keys folders.
 */
namespace BraneNia.DataverseExplorer.Models
{
    internal sealed class TableNode : ExplorerNodeBase
    {
        public string LogicalName { get; set; }
        public string EntitySetName { get; set; }
        public string PrimaryIdAttribute { get; set; }
        public string PrimaryNameAttribute { get; set; }
    }
}
