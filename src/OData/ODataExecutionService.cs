/*
 * What a run needs from its host: the selected environment, the signed-in principal for it, and
 * a way to send one request there. Each send goes through ODataTransport, which reads the reply.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.OData
{
    internal sealed class ODataExecutionService
    {
        private readonly Func<Task<DataverseEnvironment?>> environment;
        private readonly Func<DataverseEnvironment, CancellationToken, Task<string>> authenticate;
        private readonly Func<DataverseEnvironment, HttpRequestMessage, CancellationToken, string, Task<HttpResponseMessage>> send;

        public ODataExecutionService(
            Func<Task<DataverseEnvironment?>> environment,
            Func<DataverseEnvironment, CancellationToken, Task<string>> authenticate,
            Func<DataverseEnvironment, HttpRequestMessage, CancellationToken, string, Task<HttpResponseMessage>> send)
        {
            this.environment = environment;
            this.authenticate = authenticate;
            this.send = send;
        }

        /// <summary>Signs in where needed and returns the principal the run's requests must be sent as.</summary>
        public async Task<string> AuthenticateAsync(DataverseEnvironment selected, CancellationToken token)
        {
            if (await environment().ConfigureAwait(false) != selected)
                throw new InvalidOperationException("The environment changed before the run started.");
            return await authenticate(selected, token).ConfigureAwait(false);
        }

        public Task<ODataResponse> SendAsync(DataverseEnvironment selected, HttpRequestMessage request, string principal, CancellationToken token) =>
            ODataTransport.SendCoreAsync((message, cancellation) => send(selected, message, cancellation, principal), request, token);
    }
}
