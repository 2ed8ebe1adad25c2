/*
 * Carries a user id, business unit id and organization id together as one immutable value.
 */
namespace BraneNia.Connections;

public sealed record WhoAmIResult(Guid UserId, Guid BusinessUnitId, Guid OrganizationId);
