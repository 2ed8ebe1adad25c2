/*
 * The Dataverse Web API connection of the older Web API client that FetchXmlQueryService calls. Visual Studio
 * keeps no HTTP stack of its own: each request, a batch included, goes through `branenia backend serve`
 * (CliWebApiTransport), which signs in for the environment's profile and hands back the status, the headers and
 * the body. Request paths are relative to the environment's Web API root, or absolute URLs of the organization.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BraneNia.DataverseExplorer.Services;
using BraneNia.WebApi.Batch;

namespace BraneNia.WebApi
{
	internal interface IDataverseConnection
	{
		Task<HttpResponseMessage> SendAsync(DataverseEnvironment environment, HttpRequestMessage request, CancellationToken cancellationToken = default);

		Task<HttpResponseMessage> SendAsync(DataverseEnvironment environment, BatchRequest request, CancellationToken cancellationToken = default);
	}

	[Export(typeof(IDataverseConnection))]
	internal sealed class BackendDataverseConnection : IDataverseConnection
	{
		private readonly CliWebApiTransport transport;

		[ImportingConstructor]
		public BackendDataverseConnection(CliWebApiTransport transport) => this.transport = transport;

		public async Task<HttpResponseMessage> SendAsync(DataverseEnvironment environment, HttpRequestMessage request, CancellationToken cancellationToken = default)
		{
			var headers = new JObject();
			foreach (var header in request.Content is null ? request.Headers : request.Headers.Concat(request.Content.Headers))
				headers[header.Key] = new JArray(header.Value);
			var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
			var (status, answerHeaders, answerBody) = await transport.SendAsync(environment, request.Method.Method, request.RequestUri.OriginalString,
				headers, body, cancellationToken).ConfigureAwait(false);
			var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new ByteArrayContent(answerBody), RequestMessage = request };
			foreach (var header in answerHeaders.Properties())
				if (!response.Headers.TryAddWithoutValidation(header.Name, header.Value.Values<string>()))
					response.Content.Headers.TryAddWithoutValidation(header.Name, header.Value.Values<string>());
			return response;
		}

		/// <summary>The batch goes as its one multipart POST to $batch.</summary>
		public Task<HttpResponseMessage> SendAsync(DataverseEnvironment environment, BatchRequest request, CancellationToken cancellationToken = default) =>
			SendAsync(environment, request.CreateHttpRequest(), cancellationToken);
	}
}
