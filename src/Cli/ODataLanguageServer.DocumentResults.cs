/*
 * Declares the records returned for signature parameters, folding ranges, document symbols and
 * code actions. WorkspaceEdit accepts either a per-URI Changes map or versioned DocumentChanges,
 * and the quick fixes fill only DocumentChanges.
 */
namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer
{
  public sealed record SignatureParameter(string Label);
  public readonly record struct FoldingRange(int StartLine, int EndLine, string Kind);
  internal sealed record SymbolLocation(string Uri, Range Range);
  internal sealed record SymbolInformation(string Name, int Kind, SymbolLocation Location);
  internal sealed record DocumentSymbol(string Name, string Detail, int Kind, Range Range, Range SelectionRange);
  public sealed record CodeAction(string Title, string Kind, WorkspaceEdit? Edit);
  public sealed record WorkspaceEdit(Dictionary<string, TextEdit[]>? Changes = null, DocumentEdit[]? DocumentChanges = null);
  public sealed record DocumentEdit(VersionedDocument TextDocument, TextEdit[] Edits);
}
