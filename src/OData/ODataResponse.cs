/*
 * One request's response as a run keeps it: status, credential-free headers, timing, the body
 * (in memory, or its first part with the whole body in a stored file), the request and raw
 * transcript, and the results of its assertions. Also the export tabs and the result of one run.
 */
using System;
using System.Collections.Generic;

namespace BraneNia.OData
{
    internal sealed class ODataResponse : IDisposable
    {
        public IReadOnlyDictionary<string, string> CapturableHeaders { get; set; } = new Dictionary<string, string>();
        public string Status { get; set; } = "";
        public int StatusCode { get; set; }
        public string Headers { get; set; } = "";
        public string Request { get; set; } = "";
        public string Raw { get; set; } = "";
        public string Body { get; set; } = "";
        public byte[]? BodyBytes { get; set; }
        public ODataStoredBody? StoredBody { get; set; }
        public long ContentByteLength { get; set; }
        public double ElapsedMilliseconds { get; set; }
        public string? MediaType { get; set; }
        public bool IsJson { get; set; }
        /// <summary>Body holds only the first part of a larger body.</summary>
        public bool PreviewTruncated { get; set; }
        public bool AssertionResultsEvicted { get; set; }
        public IReadOnlyList<ODataAssertionResult> Assertions { get; set; } = Array.Empty<ODataAssertionResult>();

        public void Dispose()
        {
            var stored = StoredBody;
            StoredBody = null;
            stored?.Release();
        }
    }

    /// <summary>The parts of a response that can be exported; it travels as a number.</summary>
    internal enum ODataExportTab
    {
        Body,
        Headers,
        Raw,
        Assertions,
    }

    /// <summary>The rows of one run of a document or of one request.</summary>
    internal sealed class ODataExecutionResult : IDisposable
    {
        public bool IsDocument { get; set; }
        public DataverseEnvironment? Environment { get; set; }
        public IReadOnlyList<ODataExecutionRow> Rows { get; set; } = Array.Empty<ODataExecutionRow>();
        public string? StopReason { get; set; }

        public void Dispose()
        {
            foreach (var row in Rows) row.Response?.Dispose();
        }
    }
}
