/*
 * One selectable item in a collection operation: identity, group labels, an opaque Target payload
 * and an optional modification time.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;

    internal sealed record ExplorerCollectionCandidate(
        string Id,
        string DisplayName,
        string UniqueName,
        string GroupId,
        string GroupName,
        object Target,
        DateTimeOffset? ModifiedOn = null);

}
