namespace BraneNia.Environments;
/// <summary>
/// Identifies the shape of a discovered relationship.
/// </summary>
internal enum ExplorerRelationKind
{
    /// <summary>
    /// Many records reference one record.
    /// </summary>
    ManyToOne,
    /// <summary>
    /// One record has many linked records.
    /// </summary>
    OneToMany,
    /// <summary>
    /// Records on both sides link to many records.
    /// </summary>
    ManyToMany
}
