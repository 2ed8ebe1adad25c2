/*
 * Immutable records nested in the language server define the messages it exchanges: ranges built
 * from line and character positions anchor text edits and diagnostics, and diagnostics are grouped
 * per document into notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.XPath;

namespace BraneNia.Cli.FetchXml;

/// <summary>
/// LSP server for FetchXML files.
/// </summary>
internal sealed partial class FetchXmlLanguageServer
{
    #region Most-generic records

    public sealed partial record EnvironmentSelection;

    public sealed record RelationshipRequest(string Parent, string Linked);

    public sealed record TextEdit(Range Range, string NewText);
    public sealed record FoldingRange(int StartLine, int EndLine, string Kind);

    /// <summary>
    /// Version stays null when the caller gives none.
    /// </summary>
    internal sealed record DiagnosticNotification(string Uri, Diagnostic[] Diagnostics, int? Version = null);
    /// <summary>
    /// Severity defaults to 1 and Source to "FetchXML" when omitted.
    /// </summary>
    internal sealed record Diagnostic(Range Range, string Code, string Message, int Severity = 1, string Source = "FetchXML");

    /// <summary>
    /// Value-typed and compared by field values.
    /// </summary>
    public readonly record struct Position(int Line, int Character);
    public readonly record struct Range(Position Start, Position End);

    #endregion
}
