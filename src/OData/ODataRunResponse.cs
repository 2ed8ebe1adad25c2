/*
 * Immutable records for looking up a run's response by session, run id and row, for the captured
 * response with its timing, size, media flags and assertion results, and for an export request.
 */
namespace BraneNia.OData;
using System;
using System.Collections.Concurrent;
using System.Net.Http;

internal sealed record ODataRunResponseQuery(string Session, Guid RunId, int Row);
internal sealed record ODataRunResponse(string Status, string Headers, string Body, string Request, string Raw, int StatusCode, double ElapsedMilliseconds, long ContentByteLength, string MediaType, bool IsJson, bool Truncated, bool AssertionResultsEvicted, ODataAssertionResult[] Assertions);
internal sealed record ODataRunExport(string Session, Guid RunId, int? Row, ODataExportTab Tab, string Destination);
