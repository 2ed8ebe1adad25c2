/*
 * Looks up the active environment and asks the Web API for the chosen table's entity set name. It
 * then returns a FetchXmlRun whose page callback wraps each FetchXML text in a one-request batch
 * and turns the first batch response into a FetchXmlQueryPage. The environment, service URL and
 * entity set are captured once here and reused by every page call.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BraneNia.Environments;
using BraneNia.WebApi;
using BraneNia.WebApi.Batch;
using BraneNia.WebApi.Messages;

namespace BraneNia.FetchXml
{
	/// <summary>
	/// Resolves target entities and starts stateful FetchXML execution through Web API batch requests.
	/// </summary>
	[Export]
	internal sealed class FetchXmlQueryService
	{
		private readonly IEnvironmentProvider environments;
		private readonly IDataverseConnection connection;

		[ImportingConstructor]
		public FetchXmlQueryService(IEnvironmentProvider environments, IDataverseConnection connection)
		{
			this.environments = environments;
			this.connection = connection;
		}

		internal async Task<FetchXmlRun> StartAsync(FetchXmlExecutionInput input, int pageSize, CancellationToken token)
		{
			var environmentInfo = await environments.GetActiveEnvironmentAsync(false).ConfigureAwait(false);
			// The with expression captures a copy of the environment record, so every later page
			// call uses the environment as it was when the run started.
			DataverseEnvironment environment = (environmentInfo ?? throw new InvalidOperationException("No Dataverse environment is selected.")) with { };
			var serviceUrl = environment.BaseServiceUrl ?? throw new InvalidOperationException("The selected Dataverse environment has no service URL.");
			// Single quotes are doubled because the name sits inside a quoted OData string
			// literal, so o'x becomes o''x before URL escaping.
			var logicalName = Uri.EscapeDataString(input.EntityName.Replace("'", "''"));
			using var request = new HttpRequestMessage(HttpMethod.Get, $"EntityDefinitions(LogicalName='{logicalName}')?$select=EntitySetName");
			using var response = await connection.SendAsync(environment, request, cancellationToken: token).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
				throw await response.AsServiceExceptionAsync().ConfigureAwait(false);

			var metadata = await response.Content.ReadRootAsync().ConfigureAwait(false);
			var entitySet = (string)metadata["EntitySetName"] ?? throw new InvalidOperationException("The selected table has no entity set.");
			return new FetchXmlRun(input.Xml, pageSize, async (xml, ct) =>
			{
				using var fetch = new FetchXmlRequest(entitySet, xml, true);
				using var batch = new BatchRequest(serviceUrl) { Requests = [fetch] };
				using var raw = await connection.SendAsync(environment, batch, cancellationToken: ct).ConfigureAwait(false);
				// Only a failed reply without a multipart body becomes an exception here; a
				// multipart body is still parsed even when the status signals an error.
				if (!raw.IsSuccessStatusCode && !raw.Content.IsMimeMultipartContent())
					throw await raw.AsServiceExceptionAsync().ConfigureAwait(false);

				var parsed = await batch.CreateResponseAsync(raw, ct).ConfigureAwait(false);
				var responses = await parsed.ParseResponseAsync(ct).ConfigureAwait(false);
				// Only the first part is read, because the batch carries exactly one request.
				using var result = responses.FirstOrDefault() ?? throw new InvalidOperationException("The Web API returned no FetchXML response.");
				var page = await fetch.CreateResponseAsync(result, ct).ConfigureAwait(false);
				return new FetchXmlQueryPage(page.Records, page.MoreRecords, page.FetchxmlPagingCookie);
			}, false);
		}
	}
}
