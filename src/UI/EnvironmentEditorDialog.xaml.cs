/*
 * Connects the dialog's text boxes to the view model's focus requests once the window has loaded.
 * It also closes with the view model's result after a save. When the window closes it clears them, so the view model stops calling into a closed window.
 */
namespace BraneNia.UI
{
    /// <summary>
    /// Interaction logic for EnvironmentEditorDialog.xaml
    /// </summary>
    public partial class EnvironmentEditorDialog : Shell.Controls.DialogWindow
    {
        public EnvironmentEditorDialog()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;

            Closed += (_, _) =>
            {
                if (DataContext is EnvironmentEditorViewModel vm)
                {
                    vm.RequestFocusOnName = null;
                    vm.RequestFocusOnUrl = null;
                    vm.RequestClose = null;
                }
            };
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is not EnvironmentEditorViewModel vm) return;

            vm.RequestClose = result => DialogResult = result;

            vm.RequestFocusOnName = () =>
            {
                // Queued at Input priority rather than run at once, so focus and selection apply
                // after pending layout and input work.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (System.Action)(() =>
                {
                    NameTextBox.Focus();
                    NameTextBox.SelectAll();
                }));
            };
            vm.RequestFocusOnUrl = () =>
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (System.Action)(() =>
                {
                    UrlTextBox.Focus();
                    UrlTextBox.SelectAll();
                }));
            };

            // An empty list starts with one new entry. The focus delegates are assigned first, so
            // that entry can request focus.
            if (vm.Environments.Count == 0)
            {
                vm.AddEnvironmentCommand.Execute(null);
            }
        }
    }
}
