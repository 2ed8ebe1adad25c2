/*
 * Carries a Data Explorer column drag in two formats: plain text for ordinary drop targets, and a
 * tab-separated private format that Read parses back into the record. The private payload has 2
 * fields (entity set, column), 3 (entity set, empty column, comma-separated key columns) or 5
 * (entity set, empty column, navigation property, partner table, partner navigation property).
 * Read returns null for any other shape or for names that are not plain identifiers.
 */
#nullable disable
namespace BraneNia.OData;

using System.Linq;
using System.Windows;

/// <summary>OData text produced by dragging a Data Explorer column header.</summary>
sealed record ExplorerODataDragItem(string EntitySet, string Column,
	ODataExplorerRelationship Relationship = null, string[] KeyColumns = null)
{
	public const string Format = "BraneNia.DataverseExplorer.OData";

	/// <summary>
	/// Prefers the navigation property, then the column, then the entity set.
	/// </summary>
	public string PlainText => Relationship?.NavigationProperty ?? Column ?? EntitySet;

	public DataObject CreateDataObject()
	{
		var data = new DataObject(DataFormats.UnicodeText, PlainText);
		var value = EntitySet + "\t" + Column;
		if (Relationship is { } relation)
			value += "\t" + relation.NavigationProperty + "\t" + relation.PartnerTable + "\t" + relation.PartnerNavigationProperty;
		else if (KeyColumns is not null)
			value += "\t" + string.Join(",", KeyColumns);
		// The false argument stores the value without automatic format conversion.
		data.SetData(Format, value, false);
		return data;
	}

	/// <summary>Restricts serialized dynamic values to simple Dataverse names.</summary>
	internal static bool IsIdentifier(string Field) => Field.All(character => char.IsLetterOrDigit(character)
		|| character is '_');

	/// <summary>
	/// Maps an empty serialized field back to null.
	/// </summary>
	internal static string OptionalField(string Field) => Field.Length > 0 ? Field : null;

	/// <summary>Reads the private format; anything else yields null.</summary>
	public static ExplorerODataDragItem Read(IDataObject data)
	{
		if (data.GetData(Format, false) is not string value) return null;
		var parts = value.Split('\t');
		// The entity set must be non-empty, which IsIdentifier alone does not check.
		if (parts.Length is not (2 or 3 or 5) || parts[0].Length is 0 || !IsIdentifier(parts[0])) return null;
		if (parts.Length == 3)
		{
			var keys = parts[2].Split(',');
			return parts[1].Length is 0 && keys.All(key => key.Length > 0 && IsIdentifier(key))
				? new(parts[0], null, null, keys)
				: null;
		}
		if (!parts.All(IsIdentifier)) return null;
		if (parts.Length is 2) return new(parts[0], OptionalField(parts[1]));
		// For example, "accounts\t\tnav\tcontacts\t" gives a relationship with a null partner
		// navigation property; a non-empty column field is rejected.
		return parts[1].Length is 0 && parts[2].Length > 0
			? new(parts[0], null, new(parts[2], OptionalField(parts[3]), OptionalField(parts[4])))
			: null;
	}
}
