namespace BraneNia.Cli;

internal sealed partial class DataverseChoiceOptions
{
    /// <summary>
    /// The metadata type behind a column type as table metadata names it ("Picklist" or "PicklistType"), or null for
    /// a column without choices.
    /// </summary>
    public static string? MetadataTypeForColumn(string? columnType)
        => (columnType is not null && columnType.EndsWith("Type", StringComparison.Ordinal) ? columnType[..^4] : columnType) switch
        {
            "Picklist" => "PicklistAttributeMetadata",
            "State" => "StateAttributeMetadata",
            "Status" => "StatusAttributeMetadata",
            "MultiSelectPicklist" => "MultiSelectPicklistAttributeMetadata",
            _ => null,
        };
}
