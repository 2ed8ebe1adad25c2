/*
 * Sends one request through a caller-supplied delegate and turns the reply into an ODataResponse
 * with status, credential-free headers, elapsed time, decoded body and a capped raw transcript.
 * SendCoreAsync formats the request, times the send, collects headers and then hands the content
 * to ReadBodyAsync. ReadBodyAsync keeps the first PreviewLimit bytes in memory and, past that
 * point, writes the whole body to a temporary file that the result then owns. On failure or
 * cancellation the partial result and any temporary file are removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.OData
{
    internal static class ODataTransport
    {
        /// <summary>
        /// 256 KiB. It caps the in-memory body in bytes and the Raw transcript in characters.
        /// </summary>
        internal const int PreviewLimit = 262144;
        /// <summary>
        /// 100 MiB, counted on bytes as they arrive from the content stream.
        /// </summary>
        internal const long DownloadLimit = 104857600;

        internal static async Task<ODataResponse> SendCoreAsync(
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var capturedRequest = await ODataResponseFormatter.RequestAsync(request).ConfigureAwait(false);
            // Checked before the stopwatch starts, so the elapsed time covers only the send and
            // the body read.
            cancellationToken.ThrowIfCancellationRequested();
            var watch = Stopwatch.StartNew();
            using (var response = await send(request, cancellationToken).ConfigureAwait(false))
            {
                // Response headers come first, then content headers. Keys ignore case, so a
                // content header with the same name overwrites the earlier value. Multiple values
                // are joined with ", ".
                var caputredHeaders = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var headers = response.Headers;
                var contentHeaders = response.Content?.Headers;
                foreach (var header in headers.Concat(contentHeaders ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>()))
                {
                    if (!ODataCapturedResponse.IsCredentialHeader(header.Key)) caputredHeaders[header.Key] = string.Join(", ", header.Value);
                }
                var result = new ODataResponse
                {
                    CapturableHeaders = caputredHeaders,
                    Status = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase),
                    StatusCode = (int)response.StatusCode,
                    Headers = ODataResponseFormatter.Headers(response.Headers) + ODataResponseFormatter.Headers(response.Content?.Headers),
                    Request = string.Format("{0} {1}", request.Method, request.RequestUri)
                };
                // If the body read or formatting fails, the result is disposed so it releases
                // anything it holds, such as a stored body. The response itself is closed by the
                // using block.
                try
                {
                    if (response.Content != null) await ReadBodyAsync(response.Content, result, cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    result.ElapsedMilliseconds = watch.Elapsed.TotalMilliseconds;
                    var fullRaw = ODataResponseFormatter.Raw(capturedRequest, response, result.Body);
                    result.Raw = fullRaw.Length <= PreviewLimit ? fullRaw : fullRaw.Substring(0, PreviewLimit) + "\r\n[Preview truncated]";
                    // When the body was spilled to a file but the transcript still fits, Body
                    // holds only the first 256 KiB, and this marker says so.
                    if (result.StoredBody != null && fullRaw.Length <= PreviewLimit) result.Raw += "\r\n[Response body preview truncated]";
                    return result;
                }
                catch
                {
                    result.Dispose();
                    throw;
                }
            }
        }

        private static async Task ReadBodyAsync(HttpContent content, ODataResponse result, CancellationToken token)
        {
            // Only "identity" or no encoding is accepted. For example, gzip throws before any
            // bytes are read.
            if (content.Headers.ContentEncoding.Any(value => !value.Equals("identity", StringComparison.OrdinalIgnoreCase)))
                throw new FormatException("The response uses an unsupported content encoding.");
            var mediaType = content.Headers.ContentType?.MediaType;
            result.MediaType = mediaType;
            // Matches "application/json" and suffixed types such as "application/problem+json".
            result.IsJson = mediaType != null && (mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase) || mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
            var charSet = content.Headers.ContentType?.CharSet?.Trim('"');
            // Quotes are stripped from the charset. An unknown charset name makes GetEncoding
            // throw.
            var encoding = string.IsNullOrEmpty(charSet) ? Encoding.UTF8 : Encoding.GetEncoding(charSet);
            using (var buffered = new MemoryStream())
            using (var input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (token.Register(input.Dispose))
            {
                var chunk = new byte[64 * 1024];
                string temporaryPath = null;
                FileStream temporary = null;
                try
                {
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        var received = await input.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false);
                        if (received == 0) break;
                        result.ContentByteLength += received;
                        // The count is added before the check, so the first chunk that crosses
                        // 104857600 bytes aborts the read.
                        if (result.ContentByteLength > DownloadLimit)
                            throw new InvalidOperationException("The decoded response exceeded the 100 MiB download limit.");
                        // This is the room left in the preview buffer. For example, with 240000
                        // bytes buffered and 65536 received, the room is 22144, which is less than
                        // 65536, so the spill to a file starts.
                        var bufferWidth = (int)Math.Min(received, PreviewLimit - buffered.Length);
                        if (temporary == null && bufferWidth < received)
                        {
                            var path = Path.Combine(Path.GetTempPath(), string.Format("BraneNia-OData-{0:N}.tmp", Guid.NewGuid()));
                            temporary = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, chunk.Length, true);
                            temporaryPath = path;
                            buffered.Position = 0;
                            // The bytes already buffered go to the file first, so it holds the
                            // body in order. The copy also leaves buffered.Position at the end, so
                            // the later Write appends.
                            await buffered.CopyToAsync(temporary, chunk.Length, token).ConfigureAwait(false);
                        }
                        if (temporary != null) await temporary.WriteAsync(chunk, 0, received, token).ConfigureAwait(false);
                        buffered.Write(chunk, 0, bufferWidth);
                    }
                    // The file is closed and the field cleared before the path is handed on, so
                    // finally does not dispose it a second time.
                    temporary?.Dispose();
                    temporary = null;
                    buffered.Position = 0;
                    // A byte-order mark in the data overrides the charset-derived encoding.
                    using (var reader = new StreamReader(buffered, encoding, true))
                    {
                        result.Body = reader.ReadToEnd();
                        if (temporaryPath != null)
                        {
                            result.StoredBody = new ODataStoredBody(temporaryPath, encoding);
                            // Clearing the path stops finally from deleting the file that the
                            // stored body now owns.
                            temporaryPath = null;
                        }
                        else result.BodyBytes = buffered.ToArray();
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                finally
                {
                    temporary?.Dispose();
                    // Removes a partial file left by a failure or a cancellation.
                    if (temporaryPath != null) File.Delete(temporaryPath);
                }
            }
        }
    }
}
