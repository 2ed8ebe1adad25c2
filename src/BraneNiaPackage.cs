/*
 * The extension's Visual Studio package: it registers the Tools > Options page of GeneralOptions. The
 * editor parts, language clients and services are MEF components and need no package code. It also
 * registers the Dataverse Explorer tool window, docked with Solution Explorer and shown once a solution is open,
 * and its command (View > Other Windows > Dataverse Explorer).
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.Options;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

namespace BraneNia
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideOptionPage(typeof(GeneralOptionsPage), "BraneNia", "General", 0, 0, true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(DataverseExplorer.Views.DataverseExplorerToolWindow), Style = VsDockStyle.Tabbed, Window = "3ae79031-e1bc-11d0-8f78-00a0c9110057")]
    [ProvideToolWindowVisibility(typeof(DataverseExplorer.Views.DataverseExplorerToolWindow), VSConstants.UICONTEXT.SolutionExists_string)]
    public sealed class BraneNiaPackage : AsyncPackage
    {
        public const string PackageGuidString = "8f3c2d6a-4b1e-4f7a-9c2d-3e5b6a7c8d90";

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            await DataverseExplorer.Views.DataverseExplorerCommand.RegisterAsync(this);
        }
    }
}
