/*
 * A FetchXML query of the older Web API client: GET {entity set}?fetchXml=… relative to the service URL, asking
 * for the OData annotations (formatted values, the paging cookie and the more-records flag) when told to. Its
 * answer gives the page's records, whether more follow, and the paging cookie.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraneNia.WebApi.Messages
{
	internal sealed class FetchXmlRequest : HttpRequestMessage
	{
		public FetchXmlRequest(string entitySet, string fetchXml, bool includeAnnotations)
			: base(HttpMethod.Get, new Uri(entitySet + "?fetchXml=" + Uri.EscapeDataString(fetchXml), UriKind.Relative))
		{
			Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			if (includeAnnotations)
				Headers.TryAddWithoutValidation("Prefer", "odata.include-annotations=\"*\"");
		}

		/// <summary>A failed answer throws the service's error.</summary>
		internal async Task<FetchXmlResponse> CreateResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
		{
			if (!response.IsSuccessStatusCode)
				throw await response.AsServiceExceptionAsync().ConfigureAwait(false);
			var root = await response.Content.ReadRootAsync().ConfigureAwait(false);
			cancellationToken.ThrowIfCancellationRequested();
			return new FetchXmlResponse(root["value"] as JArray ?? new JArray(),
				(bool?)root["@Microsoft.Dynamics.CRM.morerecords"] ?? false, (string)root["@Microsoft.Dynamics.CRM.fetchxmlpagingcookie"]);
		}
	}

	internal sealed record FetchXmlResponse(JArray Records, bool MoreRecords, string FetchxmlPagingCookie);
}
