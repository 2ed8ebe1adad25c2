/*
 * Positional records for editor messages: each property comes from a constructor parameter, so the
 * JSON serializer binds incoming fields by those names and the records stay immutable once read.
 */
using Microsoft.Language.Xml;

using Newtonsoft.Json;

using StreamJsonRpc;

using System.Security.Cryptography;

using BraneNia.Cli.FetchXml;
using BraneNia.Connections;

namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    public sealed partial record CompletionOptions(string[] TriggerCharacters);
    public sealed record ServerInfo(string Name);
    public sealed record TextDocumentSync(bool OpenClose, int Change);
    public sealed record OpenDocument(TextDocumentItem TextDocument);
    public sealed record TextDocumentItem(string Uri, int Version, string Text);
    public sealed record ChangeDocument(VersionedDocument TextDocument, TextChange[] ContentChanges);
    public sealed record VersionedDocument(string Uri, int Version);
    /// <summary>
    /// Has text but no range, so a content change can carry replacement text but not where the edit
    /// happened.
    /// </summary>
    public sealed record TextChange(string Text);
    public sealed record CloseDocument(DocumentIdentifier TextDocument);
    /// <summary>
    /// Close notices and completion requests both name a document by its Uri alone.
    /// </summary>
    public sealed record DocumentIdentifier(string Uri);
    public sealed partial record CompletionRequest(DocumentIdentifier TextDocument, Position Position);
}
