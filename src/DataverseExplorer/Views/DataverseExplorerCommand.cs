/*
 * View > Other Windows > Dataverse Explorer (DataverseExplorerCommands.vsct): shows the explorer tool window.
 */
namespace BraneNia.DataverseExplorer.Views
{
    using System;
    using System.ComponentModel.Design;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Shell;

    /// <summary>
    /// Registers the menu command that brings up the explorer tool window; RegisterAsync must run
    /// for the menu item to get a handler.
    /// </summary>
    internal static class DataverseExplorerCommand
    {
        public static readonly CommandID Id = new CommandID(new Guid("c41e9a57-2b6d-4f08-9e3a-7d5f1b2c8a64"), 0x0100);

        public static async Task RegisterAsync(AsyncPackage package)
        {
            // When the package offers no IMenuCommandService, nothing is registered.
            if (await package.GetServiceAsync(typeof(IMenuCommandService)).ConfigureAwait(true) is not IMenuCommandService commands)
                return;
            // The click handler starts the work on the package's joinable task factory and returns
            // at once; FileAndForget reports any failure under the given event name.
            commands.AddCommand(new MenuCommand((_, _) => package.JoinableTaskFactory.RunAsync(async () =>
            {
                // With instance id 0 and create set to true, the shell creates the one pane on
                // first use and shows the existing one afterwards.
                await package.ShowToolWindowAsync(typeof(DataverseExplorerToolWindow), 0, true, package.DisposalToken);
            }).FileAndForget("BraneNia/DataverseExplorer/Open"), Id));
        }
    }
}
