/*
 * Reading Web API answers for the older Web API client: a failed answer becomes an exception that carries the
 * service's error message, and a JSON body is read as its root object.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.WebApi
{
	internal static class WebApiExtensions
	{
		/// <summary>The answer's error.message when its body carries one, else its status alone.</summary>
		public static async Task<Exception> AsServiceExceptionAsync(this HttpResponseMessage response)
		{
			string message = null;
			try
			{
				if (response.Content is not null)
					message = (string)(JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["error"] as JObject)?["message"];
			}
			catch (JsonException)
			{
			}
			return new InvalidOperationException($"Dataverse answered HTTP {(int)response.StatusCode}" + (message is null ? "." : ": " + message));
		}

		public static async Task<JObject> ReadRootAsync(this HttpContent content) =>
			JObject.Parse(await content.ReadAsStringAsync().ConfigureAwait(false));
	}
}
