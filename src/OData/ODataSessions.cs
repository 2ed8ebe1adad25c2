using System;
using System.Collections.Generic;

namespace BraneNia.OData;

/// <summary>
/// One open .odata window, the state kept per session.
/// </summary>
/// <param name="Session">Session identifier</param>
/// <param name="Revision">Revision of the document</param>
/// <param name="Source">Whole document text</param>
/// <param name="Path">File path, absent while the window is new</param>
/// <param name="Environment">Chosen environment name, absent on no connection</param>
/// <param name="OrganizationUrl">Connected URL, absent on no connection</param>
/// <param name="Variables">Values of the document's variables</param>
/// <param name="Loading">True while the document and its variables are being read</param>
/// <param name="ConfigurationError">Why settings could not be read, null when they were</param>
internal sealed record ODataRunDocument(
	string Session,
	long Revision,
	string Source,
	string? Path,
	string? Environment,
	string? OrganizationUrl,
	Dictionary<string, string>? Variables = null,
	bool Loading = false,
	string? ConfigurationError = null);

/// <summary>
/// Request to start a run of a document.
/// </summary>
/// <param name="Document">Document and connection to run</param>
/// <param name="RunId">Identifier of the run</param>
/// <param name="Line">Run only this statement when set</param>
/// <param name="SignInMethod">Sign-in method to use, if any</param>
/// <param name="OwnerWindow">Handle of the window that asks</param>
internal sealed record ODataStartRun(ODataRunDocument Document, Guid RunId, int? Line, string? SignInMethod, long OwnerWindow);

/// <summary>
/// Request for the progress of a run.
/// </summary>
/// <param name="Session">Session of the window</param>
/// <param name="RunId">Run to read</param>
/// <param name="After">Highest revision already held, -1 to start at the first row</param>
internal sealed record ODataRunQuery(string Session, Guid RunId, long After = -1);

/// <summary>
/// One window's session.
/// </summary>
/// <param name="Session">Session identifier</param>
internal sealed record ODataSessionKey(string Session);

/// <summary>
/// Progress for one run after a revision.
/// </summary>
/// <param name="Revision">Revision of the returned state, the basis of the next poll</param>
/// <param name="Running">False once the run is finished</param>
/// <param name="StopReason">Set when the run was stopped before finishing</param>
/// <param name="Rows">Rows since the queried revision</param>
internal sealed record ODataRunProgress(long Revision, bool Running, string? StopReason, ODataRunRow[] Rows);

/// <summary>
/// One row of an .odata run.
/// </summary>
internal sealed record ODataRunRow(int Id, string State, string Message, double ElapsedMilliseconds, bool BodyAvailable, string? Status, int? StatusCode);
