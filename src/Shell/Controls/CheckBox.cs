/*
 * Points the default style key at this check box type, so its own themed style applies.
 */
using System.Windows;

namespace BraneNia.Shell.Controls
{
    public class CheckBox : System.Windows.Controls.CheckBox
    {
        static CheckBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckBox), new FrameworkPropertyMetadata(typeof(CheckBox)));
        }
    }
}
