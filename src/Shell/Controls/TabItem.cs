/*
 * Points the default style key at this tab item type, so its own themed style applies.
 */
using System.Windows;

namespace BraneNia.Shell.Controls
{
    public class TabItem : System.Windows.Controls.TabItem
    {
        static TabItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TabItem), new FrameworkPropertyMetadata(typeof(TabItem)));
        }
    }
}
