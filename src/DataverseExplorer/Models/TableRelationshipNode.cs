/*
 * A relationship of a table; its parent is the table's Relationships folder. RelationType is
 * "Many-To-One", "One-To-Many" or "Many-To-Many"; ODataRelationship is the navigation property an OData
 * drag inserts (null when the relationship has none from this table).
 */
namespace BraneNia.DataverseExplorer.Models
{
    using BraneNia.Environments;
    using BraneNia.OData;

    internal sealed class TableRelationshipNode : ExplorerNodeBase
    {
        public string ReferencedEntity { get; set; }
        public string ReferencedAttribute { get; set; }
        public string ReferencingEntity { get; set; }
        public string ReferencingAttribute { get; set; }
        public string RelationType { get; set; }
        public ODataExplorerRelationship ODataRelationship { get; set; }

        public static string RelationTypeOf(ExplorerRelationKind kind) => kind switch
        {
            ExplorerRelationKind.ManyToOne => "Many-To-One",
            ExplorerRelationKind.OneToMany => "One-To-Many",
            _ => "Many-To-Many",
        };
    }
}
