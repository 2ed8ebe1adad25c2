/*
 * Stand-in for the Community.VisualStudio.Toolkit StatusBar (the toolkit package is not served by the
 * package registry): ShowMessageAsync only, over the SDK's SVsStatusbar service.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>Writes text to the Visual Studio status bar.</summary>
    public sealed class StatusBar
    {
        internal StatusBar()
        {
        }

        /// <summary>Shows <paramref name="text"/> in the status bar unless another part holds it frozen.</summary>
        public async Task ShowMessageAsync(string text)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var statusBar = await VS.GetServiceAsync<SVsStatusbar, IVsStatusbar>();
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            statusBar.IsFrozen(out var frozen);
            if (frozen == 0)
            {
                statusBar.SetText(text);
            }
        }
    }
}
