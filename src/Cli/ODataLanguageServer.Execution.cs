/*
 * Forwards the editor's run requests to execution sessions kept in one dictionary keyed by session
 * string. Update, start, completion and inspection requests go through Execution, which creates a
 * session on first use. Progress, cancel, response and export calls only look up an existing
 * session. When none exists they return null, do nothing, return zero or return an empty result.
 * Closing a document removes and disposes its session, and reference diagnostics are computed
 * statically without any session.
 */
using BraneNia.OData;
using StreamJsonRpc;

namespace BraneNia.Cli;

/// <summary>Runs the requests of the editor's documents: one execution session per editor session key.</summary>
internal sealed partial class ODataLanguageServer
{
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case get separate sessions.
    /// </summary>
    private readonly Dictionary<string, ODataExecutionSession> executions = new(StringComparer.Ordinal);
    /// <summary>
    /// Factory for new sessions. While it is null, Execution never creates one, and every request
    /// that would create a session gets its fallback result.
    /// </summary>
    private Func<ODataExecutionSession>? createExecution;

    [JsonRpcMethod("branenia/odata/updateExecutionDocument", UseSingleObjectParameterDeserialization = true)]
    public void UpdateExecutionDocument(ODataRunDocument document) => Execution(document.Session)?.Update(document);

    [JsonRpcMethod("branenia/odata/closeExecutionDocument", UseSingleObjectParameterDeserialization = true)]
    public void CloseExecutionDocument(ODataSessionKey key)
    {
        // Remove with an out value hands back the removed session so it is disposed once; an
        // unknown key does nothing.
        if (executions.Remove(key.Session, out var session)) session.Dispose();
    }

    [JsonRpcMethod("branenia/odata/startRun", UseSingleObjectParameterDeserialization = true)]
    public bool StartRun(ODataStartRun request) => Execution(request.Document.Session)?.Start(request) == true;

    [JsonRpcMethod("branenia/odata/runProgress", UseSingleObjectParameterDeserialization = true)]
    public Task<ODataRunProgress?> RunProgressAsync(ODataRunQuery request, CancellationToken token) =>
        executions.TryGetValue(request.Session, out var session) ? session.ProgressAsync(request, token) : Task.FromResult<ODataRunProgress?>(null);

    [JsonRpcMethod("branenia/odata/cancelRun", UseSingleObjectParameterDeserialization = true)]
    public void CancelRun(ODataRunQuery request)
    {
        if (executions.TryGetValue(request.Session, out var session)) session.Cancel(request.RunId);
    }

    [JsonRpcMethod("branenia/odata/runResponse", UseSingleObjectParameterDeserialization = true)]
    public ODataRunResponse? RunResponse(ODataRunResponseQuery request) =>
        executions.TryGetValue(request.Session, out var session) ? session.Response(request) : null;

    [JsonRpcMethod("branenia/odata/exportRun", UseSingleObjectParameterDeserialization = true)]
    public Task<int> ExportRunAsync(ODataRunExport request) =>
        executions.TryGetValue(request.Session, out var session) ? session.ExportAsync(request) : Task.FromResult(0);

    [JsonRpcMethod("branenia/odata/completeReference", UseSingleObjectParameterDeserialization = true)]
    public Task<ODataCompletionItem[]> CompleteReferenceAsync(ODataRunCompleteReference request, CancellationToken token) =>
        Execution(request.Document.Session)?.CompleteAsync(request, token) ?? Task.FromResult(Array.Empty<ODataCompletionItem>());

    [JsonRpcMethod("branenia/odata/inspectReference", UseSingleObjectParameterDeserialization = true)]
    public Task<ODataInspectionPreview?> InspectReferenceAsync(ODataRunInspect request, CancellationToken token) =>
        Execution(request.Document.Session)?.InspectAsync(request, token) ?? Task.FromResult<ODataInspectionPreview?>(null);

    [JsonRpcMethod("branenia/odata/referenceDiagnostics", UseSingleObjectParameterDeserialization = true)]
    public ODataDiagnostic[] ReferenceDiagnostics(ODataRunDocument document) => ODataExecutionSession.Diagnose(document);

    private ODataExecutionSession? Execution(string session)
    {
        // An existing session is returned even after shutdown. Only creation is refused, when the
        // factory is missing, shutdown is set or the key is empty.
        if (executions.TryGetValue(session, out var existing)) return existing;
        if (createExecution is null || shutdown || string.IsNullOrEmpty(session)) return null;
        return executions[session] = createExecution();
    }
}
