/*
 * A reference to one Dataverse row, as UnregisterExplorerTarget holds it. Nothing reads its parts, so it
 * declares none.
 */
namespace BraneNia.WebApi
{
    internal sealed class EntityReference
    {
    }
}
