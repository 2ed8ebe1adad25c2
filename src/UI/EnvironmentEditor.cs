/*
 * Opens the environment editor as a modal dialog. It builds a view model from the imported
 * provider and profile editor, loads it (optionally seeded with a new environment), then shows the
 * dialog on the UI thread. Only an accepted dialog raises EnvironmentsChanged and returns true.
 */
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace BraneNia.UI
{
    [Export(typeof(IEnvironmentEditor))]
    class EnvironmentEditor : IEnvironmentEditor
    {
        [Import]
        public Environments.IEnvironmentProvider EnvironmentProvider { get; set; }

        [Import]
        public Environments.IEnvironmentProfileEditor Profiles { get; set; }

        public event System.EventHandler EnvironmentsChanged;


        public async Task<bool> EditEnvironmentsAsync(DataverseEnvironment newEnvironment = null)
        {
            var viewModel = new EnvironmentEditorViewModel(EnvironmentProvider, Profiles);
            
            // load data
            await viewModel.InitializeAsync(newEnvironment);

            // Loading may resume on a background thread, so the window has to be created and shown
            // after switching to the main thread.
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var dialog = new EnvironmentEditorDialog { DataContext = viewModel };
            viewModel.GetConnectionTestOwner = () => new System.Windows.Interop.WindowInteropHelper(dialog).Handle;

            var dialogRes = dialog.ShowModal();
            if (dialogRes == true)
            {
                EnvironmentsChanged?.Invoke(this, System.EventArgs.Empty);
            }

            return dialogRes == true;
        }
    }
}
