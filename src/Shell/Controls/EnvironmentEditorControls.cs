/*
 * The Shell controls the environment editor dialog uses beyond ShellControls.cs: each takes the standard
 * look of its WPF base control. PathButton is a compact toolbar button of the dialog.
 */
namespace BraneNia.Shell.Controls
{
    public class PathButton : System.Windows.Controls.Button
    {
    }

    public class ListBox : System.Windows.Controls.ListBox
    {
    }

    public class ComboBox : System.Windows.Controls.ComboBox
    {
    }
}
