/*
 * Holds the immutable message records, nested in the language server class, that are exchanged
 * over JSON-RPC: document, formatting and range-formatting requests, formatting options, hover
 * results, completion items and the chosen environment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Pipes;

using Microsoft.Language.Xml;

using StreamJsonRpc;

using SMT = Microsoft.VisualStudio.Threading;



namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    #region Records
    public sealed partial record CompletionRequest { }

    public sealed record DocumentRequest(
        DocumentIdentifier TextDocument);

    public sealed record FormattingRequest(
        DocumentIdentifier TextDocument,
        FormattingOptions Options);

    /// <summary>
    /// Carries the same document and options as FormattingRequest, plus the Range that bounds the
    /// text to format.
    /// </summary>
    public sealed record RangeFormattingRequest(
        DocumentIdentifier TextDocument,
        Range Range,
        FormattingOptions Options);

    public sealed record FormattingOptions(int TabSize, bool InsertSpaces);

    public sealed record HoverResult(
        Range Range,
        MarkupContent Contents);

    public sealed record MarkupContent(string Kind, string Value);

    /// <summary>
    /// Only Label, Kind and TextEdit are required; every other field defaults to null, so callers
    /// may omit them.
    /// </summary>
    internal sealed record CompletionItem(
        string Label,
        int Kind,
        TextEdit TextEdit,
        string? Detail = null,
        string? SortText = null,
        DataverseCompletionData? Data = null,
        string? FilterText = null) { }

    public sealed partial record EnvironmentSelection(
        string? Name,
        string? OrganizationUrl);
    #endregion Records
}
