namespace BraneNia.Environments;
/// <summary>
/// Contains data about Dataverse views.
/// </summary>
/// <param name="SavedQueryId">View's GUID</param>
/// <param name="Name">View's Name</param>
/// <param name="Description">View's Description</param>
/// <param name="QueryType">View's Query type.</param>
/// <param name="IsQuickFindQuery">Whether it is a Quick Find query.</param>
/// <param name="IsDefault">Whether it is a default view.</param>
/// <param name="ModifiedOn"><see cref="DateTime"/> of when the view was changed.</param>
internal sealed record ExplorerView(
    Guid? SavedQueryId,
    string Name,
    string Description,
    int? QueryType,
    bool? IsQuickFindQuery,
    bool? IsDefault,
    DateTime? ModifiedOn);
