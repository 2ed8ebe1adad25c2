/*
 * Points the default style key at this hyperlink type so its themed style applies. It uses
 * FrameworkContentElement because a hyperlink is content, not a FrameworkElement.
 */
using System.Windows;
using System.Windows.Documents;

namespace BraneNia.Shell.Controls
{
    public class Hyperlink : System.Windows.Documents.Hyperlink
    {
        static Hyperlink()
        {
            FrameworkContentElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(Hyperlink), new FrameworkPropertyMetadata(typeof(Hyperlink)));
        }

        public Hyperlink()
        { }
        public Hyperlink(Inline child) : base(child)
        { }
    }
}
