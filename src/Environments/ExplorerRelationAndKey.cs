/*
 * Immutable records describe entity metadata: ExplorerRelation covers one relationship between two
 * entities, and ExplorerKey covers one alternate key. Each record sets every property in its
 * constructor, and the init-only setters allow changed copies through with-expressions. Each
 * Deconstruct returns the values in the same order as its constructor parameters, so positional
 * patterns match construction order.
 */
#nullable enable


namespace BraneNia.Environments;
/// <summary>
/// One record shape serves both relationship kinds: the referenced/referencing pair, the intersect
/// entity name and the two optional intersect attributes are all carried side by side.
/// </summary>
internal sealed record ExplorerRelation
{
	/// <summary>
	/// The last four parameters default to null, so callers may leave the navigation properties and
	/// intersect attributes unset, while IntersectEntityName is always required.
	/// </summary>
	public ExplorerRelation(ExplorerRelationKind Kind, string SchemaName, string ReferencedEntity, string ReferencedAttribute, string ReferencingEntity, string ReferencingAttribute, string IntersectEntityName, string? ReferencedNavigationProperty = default, string? ReferencingNavigationProperty = default, string? Entity1IntersectAttribute = default, string? Entity2IntersectAttribute = default)
	{
		this.Kind = Kind;
		this.SchemaName = SchemaName;
		this.ReferencedEntity = ReferencedEntity;
		this.ReferencedAttribute = ReferencedAttribute;
		this.ReferencingEntity = ReferencingEntity;
		this.ReferencingAttribute = ReferencingAttribute;
		this.IntersectEntityName = IntersectEntityName;
		this.ReferencedNavigationProperty = ReferencedNavigationProperty;
		this.ReferencingNavigationProperty = ReferencingNavigationProperty;
		this.Entity1IntersectAttribute = Entity1IntersectAttribute;
		this.Entity2IntersectAttribute = Entity2IntersectAttribute;
	}

	public ExplorerRelationKind Kind { get; init; }

	public string SchemaName { get; init; }

	public string ReferencedEntity { get; init; }

	public string ReferencedAttribute { get; init; }

	public string ReferencingEntity { get; init; }

	public string ReferencingAttribute { get; init; }

	public string IntersectEntityName { get; init; }

	public string? ReferencedNavigationProperty { get; init; }

	public string? ReferencingNavigationProperty { get; init; }

	public string? Entity1IntersectAttribute { get; init; }

	public string? Entity2IntersectAttribute { get; init; }

	/// <summary>
	/// Adding or reordering a property means changing this signature and the constructor together,
	/// or existing positional deconstructions will shift onto the wrong values.
	/// </summary>
	public void Deconstruct(out ExplorerRelationKind Kind, out string SchemaName, out string ReferencedEntity, out string ReferencedAttribute, out string ReferencingEntity, out string ReferencingAttribute, out string IntersectEntityName, out string? ReferencedNavigationProperty, out string? ReferencingNavigationProperty, out string? Entity1IntersectAttribute, out string? Entity2IntersectAttribute)
	{
		Kind = this.Kind;
		SchemaName = this.SchemaName;
		ReferencedEntity = this.ReferencedEntity;
		ReferencedAttribute = this.ReferencedAttribute;
		ReferencingEntity = this.ReferencingEntity;
		ReferencingAttribute = this.ReferencingAttribute;
		IntersectEntityName = this.IntersectEntityName;
		ReferencedNavigationProperty = this.ReferencedNavigationProperty;
		ReferencingNavigationProperty = this.ReferencingNavigationProperty;
		Entity1IntersectAttribute = this.Entity1IntersectAttribute;
		Entity2IntersectAttribute = this.Entity2IntersectAttribute;
	}
}
/// <summary>
/// Record equality compares KeyAttributes by array reference, so two keys listing the same
/// attributes in separate arrays are not equal.
/// </summary>
internal sealed record ExplorerKey
{
	public ExplorerKey(string LogicalName, string SchemaName, string DisplayName, string[] KeyAttributes)
	{
		this.LogicalName = LogicalName;
		this.SchemaName = SchemaName;
		this.DisplayName = DisplayName;
		// The caller's array is stored as is, so later changes to its elements show through this
		// record.
		this.KeyAttributes = KeyAttributes;
	}

	public string LogicalName { get; init; }

	public string SchemaName { get; init; }

	public string DisplayName { get; init; }

	public string[] KeyAttributes { get; init; }

	public void Deconstruct(out string LogicalName, out string SchemaName, out string DisplayName, out string[] KeyAttributes)
	{
		LogicalName = this.LogicalName;
		SchemaName = this.SchemaName;
		DisplayName = this.DisplayName;
		KeyAttributes = this.KeyAttributes;
	}
}
