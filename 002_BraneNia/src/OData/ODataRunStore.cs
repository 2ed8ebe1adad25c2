namespace BraneNia.OData;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using BraneNia.Http;

internal sealed record ODataRunCompleteReference(ODataRunDocument Document, string Line, int Column);
internal sealed record ODataRunInspect(ODataRunDocument Document, string Expression);
internal sealed record ODataInspectionPreview(string Source, string Preview, string Description, bool IsValue);
/// <summary>A lexical span with its syntax role.</summary>
internal readonly struct ODataSyntaxSpan {
	public ODataSyntaxSpan(int start, int length, ODataSyntaxKind kind) { Start = start; Length = length; Kind = kind; }
	public int Start { get; }
	public int Length { get; }
	public int End => Start + Length;
	public ODataSyntaxKind Kind { get; }
}

/// <summary>A temporary response file shared by reference-counted owners;
/// the file is deleted when the last owner releases it.</summary>
internal sealed class ODataStoredBody {
	private readonly string path;
	private readonly Encoding encoding;
	private int owners = 1;
	public ODataStoredBody(string path, Encoding encoding) { this.path = path; this.encoding = encoding; }
	public ODataStoredBody Retain() { lock(this) { if(owners == 0) throw new ObjectDisposedException(nameof(ODataStoredBody)); owners++; return this; } }
	public Stream Open() { lock(this) { if(owners == 0) throw new FormatException("The captured response has expired. Send its named request again."); return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); } }
	public TextReader OpenText() => new StreamReader(Open(), encoding, detectEncodingFromByteOrderMarks: true);
	public void Release() { lock(this) { if(--owners != 0) return; try { File.Delete(path); } catch(IOException) {} catch(UnauthorizedAccessException) {} } }
}
