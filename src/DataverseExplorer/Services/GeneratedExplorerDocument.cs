/*
 * Opens text that an explorer command generated (a request, a query, an OpenAPI specification) as a new
 * document: the file goes, under its own name, into a new folder below the temp folder, so two
 * generations never overwrite each other, and Visual Studio opens it in the editor for its extension.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.CodeGen.CustomApi;
    using Community.VisualStudio.Toolkit;
    using Microsoft.VisualStudio.Shell;

    internal static class GeneratedExplorerDocument
    {
        public static async Task OpenAsync(GeneratedClient document, string kind, CancellationToken cancellationToken)
        {
            var path = Path.Combine(Path.GetTempPath(), "BraneNia", Guid.NewGuid().ToString("N"), document.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, document.Content);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, path);
            await VS.StatusBar.ShowMessageAsync("Generated " + kind + ": " + document.FileName);
        }

        /// <summary>The generated document with its documentation: the generator wrote the descriptions into it.</summary>
        public static Task OpenWithDocumentationAsync(GeneratedClient document, CancellationToken cancellationToken) =>
            OpenAsync(document, "OpenAPI specification with documentation", cancellationToken);
    }
}
