/*
 * Declares the rename-preparation result and the diagnostics and message notification payloads;
 * the diagnostics version defaults to null.
 */
namespace BraneNia.Cli
{
    internal sealed partial class ODataLanguageServer
    {

        public sealed record PrepareRenameResult(Range Range, string Placeholder);

        internal sealed record DiagnosticsNotification(string Uri, Diagnostic[] Diagnostics, int? Version = null);

        internal sealed record MessageNotification(int Type, string Message);
    }
}
