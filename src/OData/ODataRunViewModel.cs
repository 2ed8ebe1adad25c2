/*
 * Immutable records handed to an owner window: a document snapshot, and a request to start a run
 * on it.
 */
using System.Collections.Generic;
using System;

namespace BraneNia.OData
{
    /// <summary>Immutable owner-window handoff; run state remains in the extension host.</summary>
    sealed record ODataRunDocument( string Session, long Revision, string? Source, string Path,
        string? Environment, string? OrganizationUrl, Dictionary<string, string>? Variables = null,
        bool Loading = false, string? ConfigurationError = null );

    /// <summary>
    /// Carries the snapshot plus a run id and the owner window value.
    /// </summary>
    sealed record ODataStartRun( ODataRunDocument Document, Guid RunId, int? Line,
        string? SignInMethod, long OwnerWindow );

}
