/*
 * Text forms of an exchange: the request as sent, header lines without credentials, the raw
 * transcript and the assertion report.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace BraneNia.OData
{
    /// <summary>
    /// The text forms built here put lines together with "\r\n" endings, so a request or response
    /// reads as an HTTP/1.x message would.
    /// </summary>
    internal static class ODataResponseFormatter
    {
        public static async Task<string> RequestAsync(HttpRequestMessage request)
        {
            var text = new StringBuilder()
                .Append(request.Method).Append(' ').Append(request.RequestUri).Append(" HTTP/").Append(request.Version).Append("\r\n")
                .Append(Headers(request.Headers)).Append(Headers(request.Content?.Headers));
            if (request.Content is not null)
                text.Append("\r\n").Append(await request.Content.ReadAsStringAsync().ConfigureAwait(false));
            return text.ToString();
        }

        /// <summary>
        /// A null collection gives "", which lets a request without content skip its content
        /// headers with no extra check.
        /// </summary>
        public static string Headers(HttpHeaders? headers)
        {
            if (headers is null) return "";
            var text = new StringBuilder();
            // Headers that ODataCapturedResponse.IsCredentialHeader reports are left out; a header
            // with several values comes out on one line, joined with ", ".
            foreach (var header in headers.Where(header => !ODataCapturedResponse.IsCredentialHeader(header.Key)))
                text.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).Append("\r\n");
            return text.ToString();
        }

        /// <summary>
        /// The body is passed in rather than read from the response. The status line uses the
        /// numeric code and reason phrase, e.g. "HTTP/1.1 404 Not Found".
        /// </summary>
        public static string Raw(string request, HttpResponseMessage response, string body) =>
            new StringBuilder(request).Append("\r\n\r\n")
                .Append("HTTP/").Append(response.Version).Append(' ').Append((int)response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append("\r\n")
                .Append(Headers(response.Headers)).Append(Headers(response.Content?.Headers))
                .Append("\r\n").Append(body).ToString();

        public static string AssertionDetails(ODataResponse response)
        {
            // An empty list has two meanings: the results were evicted, or the request had no
            // assertions.
            if (response.Assertions.Count == 0)
                return response.AssertionResultsEvicted ? "Assertion results are no longer available." : "No assertions.";
            var text = new StringBuilder();
            foreach (var assertion in response.Assertions)
            {
                text.Append(assertion.Passed ? "Passed" : "Failed").Append(" (line ").Append(assertion.Line + 1).Append("): ")
                    .Append(assertion.Selector).Append(' ').Append(assertion.Operator);
                // An error wins over the expected and actual text, which is shown only for a
                // failed assertion with an expected preview.
                if (assertion.Error is not null) text.Append(" — ").Append(assertion.Error);
                else if (!assertion.Passed && assertion.ExpectedPreview is not null)
                    text.Append(" — expected ").Append(assertion.ExpectedPreview).Append(", actual ").Append(assertion.ActualPreview);
                text.Append("\r\n");
            }
            return text.ToString();
        }
    }
}
