/*
 * Records describe a dropped table or column, an optional relationship and the labelled text
 * insertion it yields. ODataStoredBody keeps a file alive by owner count: Retain adds one, Release
 * removes one and deletes the file at zero, after which Retain and Open throw. ODataSyntaxSpan
 * marks a typed range of text.
 */
namespace BraneNia.OData;


using System;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

internal sealed record ODataExplorerDrop(string Target, int Offset, string EntitySet, string Column, string OrganizationUrl, bool UseImplicitSelect = true, ODataExplorerRelationship? Relationship = null, bool Navigate = false, string[]? KeyColumns = null);

internal sealed record ODataExplorerRelationship(string NavigationProperty, string PartnerTable, string PartnerNavigationProperty);

internal sealed record ODataExplorerDropEdit([property: JsonPropertyName("offset")] int Offset, [property: JsonPropertyName("text")] string Text, [property: JsonPropertyName("label")] string Label);

sealed class ODataStoredBody
{
    private readonly string path;
    private readonly Encoding encoding;
    /// <summary>
    /// Starts at one for the creator, so every Retain needs a matching Release.
    /// </summary>
    private int owners = 1;

    public ODataStoredBody(string path, Encoding encoding)
    {
        this.path = path;
        this.encoding = encoding;
    }

    public ODataStoredBody Retain()
    {
        lock (this)
        {
            if (owners == 0) { throw new ObjectDisposedException(nameof(ODataStoredBody)); }
            owners++;
            return this;
        }
    }

    public Stream Open()
    {
        lock (this)
        {
            if (owners == 0) { throw new FormatException("The captured response has expired. Send its named request again."); }
            // FileShare.Delete lets Release remove the file while streams opened here stay open.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        }
    }

    /// <summary>
    /// The true flag lets a byte order mark override the stored encoding.
    /// </summary>
    public TextReader OpenText() => new StreamReader(Open(), encoding, true);

    public void Release()
    {
        lock (this)
        {
            if (--owners != 0) { return; }
            // Delete failures are swallowed, so Release never throws and the file may remain on
            // disk.
            try { File.Delete(path); }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

internal readonly struct ODataSyntaxSpan
{
    public ODataSyntaxSpan(int start, int length, ODataSyntaxKind kind)
    {
        Start = start;
        Length = length;
        Kind = kind;
    }

    public int Start { get; }
    public int Length { get; }
    /// <summary>
    /// End is exclusive: start 4 and length 3 cover offsets 4 to 6, so End is 7.
    /// </summary>
    public int End => Start + Length;
    public ODataSyntaxKind Kind { get; }
}
