namespace BraneNia.Cli;

/// <summary>
/// The LSP completion item kinds the servers send, as the numbers the protocol carries.
/// </summary>
internal static class CompletionItemKind
{
    public const int Class = 7;
    public const int Property = 10;
    public const int Value = 12;
    public const int EnumMember = 20;
}
