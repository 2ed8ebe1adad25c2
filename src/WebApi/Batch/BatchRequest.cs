/*
 * A Web API $batch of the older Web API client: its requests go as application/http parts of one multipart/mixed
 * POST to $batch under the service URL, and the multipart answer is read back into one response per part, in order.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.WebApi.Batch
{
	internal sealed class BatchRequest : IDisposable
	{
		private readonly Uri serviceUrl;
		private HttpRequestMessage message;

		public BatchRequest(Uri serviceUrl) => this.serviceUrl = serviceUrl;

		/// <summary>A relative request address is taken under the service URL, since each part names its whole address.</summary>
		public IList<HttpRequestMessage> Requests { get; set; } = new List<HttpRequestMessage>();

		/// <summary>The POST to $batch that carries the requests; it is disposed with the batch.</summary>
		internal HttpRequestMessage CreateHttpRequest()
		{
			var content = new MultipartContent("mixed", "batch_" + Guid.NewGuid().ToString("N"));
			foreach (var request in Requests)
			{
				if (!request.RequestUri.IsAbsoluteUri)
					request.RequestUri = new Uri(serviceUrl, request.RequestUri);
				var part = new HttpMessageContent(request);
				part.Headers.ContentType = new MediaTypeHeaderValue("application/http");
				part.Headers.Add("Content-Transfer-Encoding", "binary");
				content.Add(part);
			}
			message?.Dispose();
			return message = new HttpRequestMessage(HttpMethod.Post, new Uri(serviceUrl, "$batch")) { Content = content };
		}

		/// <summary>Reads the multipart answer; its parts become responses in ParseResponseAsync.</summary>
		internal async Task<BatchResponse> CreateResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
			new BatchResponse(await response.Content.ReadAsMultipartAsync(cancellationToken).ConfigureAwait(false));

		public void Dispose() => message?.Dispose();
	}

	internal sealed class BatchResponse
	{
		private readonly MultipartMemoryStreamProvider parts;

		internal BatchResponse(MultipartMemoryStreamProvider parts) => this.parts = parts;

		internal async Task<IReadOnlyList<HttpResponseMessage>> ParseResponseAsync(CancellationToken cancellationToken)
		{
			var responses = new List<HttpResponseMessage>();
			foreach (var part in parts.Contents)
			{
				// ReadAsHttpResponseMessageAsync takes only application/http parts marked msgtype=response.
				part.Headers.ContentType = new MediaTypeHeaderValue("application/http") { Parameters = { new NameValueHeaderValue("msgtype", "response") } };
				responses.Add(await part.ReadAsHttpResponseMessageAsync(cancellationToken).ConfigureAwait(false));
			}
			return responses;
		}
	}
}
