/*
 * An immutable record identified by a Guid and a kind string, with optional init-only fields that
 * stay null unless set when the record is created.
 */
namespace BraneNia.Cli;

using System;
using System.Collections.Generic;
using BraneNia.Connections;

internal sealed record BackendEvent(
	Guid Id,
	String Kind
)
{
	public Int32? Version { get; init; }

	public String? Code { get; init; }

	public String? Message { get; init; }

	public String? Pipe { get; init; }

	public Int32? Status { get; init; }

	/// <summary>
	/// Each header name maps to an array, so one name can carry several values.
	/// </summary>
	public Dictionary<String, String[]>? Headers { get; init; }

	public ProfileCatalog? Catalog { get; init; }

	public EnvironmentProfile? Profile { get; init; }

	public WhoAmIResult? Identity { get; init; }

	public String? Principal { get; init; }

	public String? Environment { get; init; }

	public AppSecretReference? CredentialReference { get; init; }

	/// <summary>
	/// Null here means not set, which code can tell apart from an empty array.
	/// </summary>
	public String[]? RenamedProfiles { get; init; }
}
