/*
 * Stand-in for the Community.VisualStudio.Toolkit MessageBox (the toolkit package is not served by the
 * package registry): ShowErrorAsync only, over the SDK's VsShellUtilities.ShowMessageBox.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>Shows Visual Studio message boxes.</summary>
    public sealed class MessageBox
    {
        internal MessageBox()
        {
        }

        /// <summary>Shows an error box with a title line and a message, and returns the button pressed.</summary>
        public async Task<VSConstants.MessageBoxResult> ShowErrorAsync(string line1, string line2 = "")
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return (VSConstants.MessageBoxResult)VsShellUtilities.ShowMessageBox(
                ServiceProvider.GlobalProvider,
                line2,
                line1,
                OLEMSGICON.OLEMSGICON_CRITICAL,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
