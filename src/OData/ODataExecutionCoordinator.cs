/*
 * Runs one request or a whole document, one request after another, against one environment.
 * Each request gets its variables, built-in values and earlier responses substituted, is skipped
 * when its `# @if` guard is false, is sent, has its `# @assert` lines evaluated, and, when it has
 * a `# @name`, leaves its response for later references. One run at a time; it can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraneNia.OData
{
    internal sealed class ODataExecutionCoordinator : IDisposable
    {
        /// <summary>
        /// Prefixed by Build to every target that does not already start with it.
        /// </summary>
        private const string ApiRoot = "/api/data/v9.2/";
        /// <summary>
        /// Guards result, running, activeId, disposed and the row fields that ReadResult and
        /// CaptureExports read.
        /// </summary>
        private readonly object gate = new object();
        private readonly ODataExecutionService service;
        private readonly ODataCaptureSession captures;
        /// <summary>
        /// The latest run, kept after it finishes until the next start or Dispose.
        /// </summary>
        private ODataExecutionResult? result;
        /// <summary>
        /// Non-null only while a run is in progress; cleared in RunAsync's finally block.
        /// </summary>
        private CancellationTokenSource? running;
        /// <summary>
        /// A new value for each start, so a Cancel carrying an older id is ignored.
        /// </summary>
        private Guid activeId;
        private bool disposed;

        public ODataExecutionCoordinator(ODataExecutionService service, ODataCaptureSession captures)
        {
            this.service = service;
            this.captures = captures;
        }

        /// <summary>
        /// Raised outside the lock after each row update and once when a run ends, on the thread
        /// running the request.
        /// </summary>
        public event EventHandler? Changed;

        public bool IsExecuting { get { lock (gate) return running is not null; } }

        public Guid? ActiveId { get { lock (gate) return running is null ? null : activeId; } }

        /// <summary>
        /// The callback runs inside the lock, so it sees row state that no update is changing. The
        /// flag tells it whether a run is still going.
        /// </summary>
        public T ReadResult<T>(Func<ODataExecutionResult?, bool, T> read)
        {
            lock (gate) return read(result, running is not null);
        }

        /// <summary>A run against another environment stops.</summary>
        public void EnvironmentChanged(DataverseEnvironment? environment)
        {
            // Also cancels when the new environment is null and the run's is not.
            lock (gate)
                if (running is not null && result?.Environment != environment) running.Cancel();
        }

        public bool TryStartManual(ODataDocument document, ODataRequest request, DataverseEnvironment environment) =>
            TryStart(document, new[] { request }, false, environment);

        /// <summary>
        /// Every request is included; one with a parse Error fails as its own row without stopping
        /// the run.
        /// </summary>
        public bool TryStartDocument(ODataDocument document, DataverseEnvironment environment) =>
            TryStart(document, document.Requests.ToArray(), true, environment);

        public void Cancel(Guid? id)
        {
            // A null id cancels whatever run is active.
            lock (gate)
                if (running is not null && (id is null || id == activeId)) running.Cancel();
        }

        public ODataResponseExport[] CaptureExports(ODataExecutionResult from, ODataExecutionRow? row, ODataExportTab tab)
        {
            lock (gate)
                return (row is null ? from.Rows : new[] { row })
                    .Where(item => item.Response is not null && item.BodyAvailable)
                    .Select(item => ODataResponseExport.Capture(item, tab)).ToArray();
        }

        /// <summary>
        /// While a run is active, its finally block disposes the result once it sees `disposed`, so
        /// the result is not disposed under it.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                running?.Cancel();
                if (running is null) result?.Dispose();
            }
        }

        private bool TryStart(ODataDocument document, ODataRequest[] requests, bool isDocument, DataverseEnvironment environment)
        {
            CancellationTokenSource cancellation;
            ODataExecutionResult next;
            lock (gate)
            {
                // Returns false when disposed, already running, or given no requests; otherwise
                // the previous result is disposed and replaced.
                if (disposed || running is not null || requests.Length == 0) return false;
                result?.Dispose();
                next = result = new ODataExecutionResult
                {
                    IsDocument = isDocument,
                    Environment = environment,
                    Rows = requests.Select((request, index) => new ODataExecutionRow { Id = index, Request = request }).ToArray(),
                };
                running = cancellation = new CancellationTokenSource();
                activeId = Guid.NewGuid();
            }
            // Runs on the thread pool and returns at once; progress is seen through Changed and
            // ReadResult.
            _ = Task.Run(() => RunAsync(next, document, environment, cancellation));
            return true;
        }

        private async Task RunAsync(ODataExecutionResult run, ODataDocument document, DataverseEnvironment environment, CancellationTokenSource cancellation)
        {
            var token = cancellation.Token;
            try
            {
                // Authenticates once per run; the principal goes with each send and is stored with
                // each capture.
                var principal = await service.AuthenticateAsync(environment, token).ConfigureAwait(false);
                foreach (var row in run.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    Update(row, "Running", null);
                    await RunRowAsync(row, document, environment, principal, token).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                // Reached on cancellation, on a failed authentication, or on any exception
                // RunRowAsync lets through. Cancelled rows Succeeded, Running, Pending, Pending
                // end as Succeeded, Canceled, Skipped, Skipped.
                var message = token.IsCancellationRequested ? "Canceled." : error.Message;
                lock (gate)
                {
                    var current = run.Rows.FirstOrDefault(row => row.State is "Running" or "Pending");
                    if (current is not null)
                    {
                        current.State = token.IsCancellationRequested ? "Canceled" : "Failed";
                        current.Message = message;
                    }
                    foreach (var row in run.Rows.Where(row => row.State == "Pending")) row.State = "Skipped";
                    run.StopReason = message;
                }
            }
            finally
            {
                lock (gate)
                {
                    // running is cleared under the lock before the token source is disposed, so
                    // Cancel, which checks running under the same lock, cannot reach a disposed
                    // source. Handlers then see IsExecuting false.
                    running = null;
                    if (disposed) run.Dispose();
                }
                cancellation.Dispose();
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private async Task RunRowAsync(ODataExecutionRow row, ODataDocument document, DataverseEnvironment environment, string principal, CancellationToken token)
        {
            var request = row.Request;
            // Captures are read when a reference is resolved, so a request sees names stored by
            // earlier rows of the same run.
            Func<string, ODataCapturedResponse?> resolve = name => captures.Get(name);
            try
            {
                // A parse error becomes a FormatException, so this row fails and the run goes on.
                if (request.Error is not null) throw new FormatException(request.Error);
                if (request.Guard is { } guard && !Guard(document, guard, resolve, token))
                {
                    Update(row, "Skipped", "Skipped: the @if condition is false.");
                    return;
                }
                // Expected values are resolved before sending, so a reference to this request's
                // own name sees the earlier capture, not the response it is about to replace.
                var assertions = request.Assertions.Select(assertion => Prepare(document, assertion, resolve, token)).ToArray();
                using var message = Build(document, request, resolve, token);
                var response = await service.SendAsync(environment, message, principal, token).ConfigureAwait(false);
                response.PreviewTruncated = response.StoredBody is not null;
                var capture = new ODataCapturedResponse(response.Body, response.CapturableHeaders, principal)
                {
                    StoredBody = response.StoredBody?.Retain(),
                    ContentByteLength = response.ContentByteLength,
                };
                response.Assertions = ODataAssertionComparison.Evaluate(assertions, response.StatusCode, capture, token);
                // Named responses are kept for the environment; otherwise the capture is disposed
                // once the assertions have read it.
                if (request.RequestName.Length != 0) captures.Set(request.RequestName, capture, environment);
                else capture.Dispose();
                var failed = response.Assertions.Count(assertion => !assertion.Passed);
                lock (gate)
                {
                    row.Response = response;
                    row.BodyAvailable = true;
                    row.ElapsedMilliseconds = response.ElapsedMilliseconds;
                }
                // Succeeded needs a status below 400 and no failed assertion: a 204 with 1 of 3
                // assertions failing is Failed with "…; 1 of 3 assertions failed."
                Update(row, response.StatusCode < 400 && failed == 0 ? "Succeeded" : "Failed",
                    failed == 0 ? response.Status : $"{response.Status}; {failed} of {response.Assertions.Count} assertions failed.");
            }
            catch (Exception error) when (!token.IsCancellationRequested && error is FormatException or InvalidOperationException or HttpRequestException)
            {
                Update(row, "Failed", error.Message);
            }
        }

        /// <summary>
        /// The lock is released before Changed is raised, so handlers may call back into the
        /// coordinator.
        /// </summary>
        private void Update(ODataExecutionRow row, string state, string? message)
        {
            lock (gate)
            {
                row.State = state;
                row.Message = message;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Document and environment variables, then built-in values; response references stay for the caller.</summary>
        private static string Expand(ODataDocument document, string text) =>
            ODataDocument.Variable.Replace(document.ExpandForInspection(text), match =>
                ODataBuiltInVariables.All.TryGetValue(match.Groups[1].Value.Trim(), out var builtIn) ? builtIn.Value() : match.Value);

        private static bool Guard(ODataDocument document, string guard, Func<string, ODataCapturedResponse?> resolve, CancellationToken token)
        {
            // The expanded guard is parsed; each operand then resolves through Operand.
            var comparison = ODataGuardComparison.Parse(Expand(document, guard), _ => { }, true);
            return ODataGuardComparison.Evaluate(comparison, operand => Operand(operand, resolve, token));
        }

        /// <summary>A whole {{response reference}} selects its scalar; anything else is a JSON scalar.</summary>
        private static JToken Operand(string text, Func<string, ODataCapturedResponse?> resolve, CancellationToken token)
        {
            // Only a reference that spans the whole operand is selected; "{{x.response…}}abc" is
            // read as scalar text.
            var reference = ODataDocument.Variable.Match(text);
            return reference.Success && reference.Length == text.Length
                ? ODataResponseReferences.SelectScalar(reference.Groups[1].Value.Trim(), resolve, _ => { }, token)
                : ODataGuardComparison.Scalar(text);
        }

        /// <summary>
        /// A parse or resolution failure becomes an assertion carrying its error kind instead of
        /// throwing, so the request is still sent and the other assertions still run. The pattern
        /// matches compile against FormatException, so both specific exception kinds derive from
        /// it.
        /// </summary>
        private static ODataPreparedAssertion Prepare(ODataDocument document, ODataAssertion assertion, Func<string, ODataCapturedResponse?> resolve, CancellationToken token)
        {
            try
            {
                var comparison = ODataAssertionComparison.Parse(assertion.Expression);
                return new ODataPreparedAssertion(assertion.Line, comparison.Left, comparison.Operator,
                    Operand(Expand(document, comparison.Right), resolve, token),
                    null!, ODataAssertionErrorKind.None, ODataExpectedErrorKind.None);
            }
            catch (FormatException error)
            {
                return new ODataPreparedAssertion(assertion.Line, assertion.Expression, "", null!, error.Message,
                    ODataAssertionErrorKind.ExpectedUnavailable, error switch
                    {
                        ODataUndefinedVariableException => ODataExpectedErrorKind.UnresolvedVariable,
                        ODataMissingCaptureException => ODataExpectedErrorKind.MissingCapture,
                        _ => ODataExpectedErrorKind.Other,
                    });
            }
        }

        private static HttpRequestMessage Build(ODataDocument document, ODataRequest request, Func<string, ODataCapturedResponse?> resolve,
            CancellationToken token)
        {
            var target = ODataResponseReferences.Substitute(Expand(document, request.Target).Trim(), false, resolve, _ => { }, true, token);
            if (Uri.TryCreate(target, UriKind.Absolute, out var absolute) && absolute.Scheme == Uri.UriSchemeHttps) target = absolute.PathAndQuery;
            // "accounts" and "/accounts" both become "/api/data/v9.2/accounts".
            if (!target.StartsWith(ApiRoot, StringComparison.Ordinal)) target = ApiRoot + target.TrimStart('/');
            var message = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(target, UriKind.Relative));
            string? contentType = null;
            foreach (var header in request.Headers)
            {
                var value = ODataResponseReferences.Substitute(Expand(document, header.Value), false, resolve, _ => { }, true, token);
                // Content-Type is held for the content headers. A credential header, or one the
                // request headers reject, fails the row.
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
                else if (ODataCapturedResponse.IsCredentialHeader(header.Key) || !message.Headers.TryAddWithoutValidation(header.Key, value))
                    throw new FormatException($"The header '{header.Key}' cannot be sent.");
            }
            // With an empty body, any Content-Type header is not sent.
            if (request.Body.Length != 0)
            {
                // The body is treated as JSON when there is no Content-Type or it contains "json";
                // that flag is passed to Substitute.
                var json = contentType is null || contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
                var body = ODataResponseReferences.Substitute(Expand(document, request.Body), json, resolve, _ => { }, false, token);
                message.Content = new StringContent(body, Encoding.UTF8);
                // With no Content-Type header, the body is sent as "application/json;
                // charset=utf-8".
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/json; charset=utf-8");
            }
            return message;
        }
    }
}
