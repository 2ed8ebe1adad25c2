/*
 * Builds small icon-only editor toolbar buttons in two steps. IconButton creates a subtle, 28-wide
 * button that holds a 16×16 CrispImage, and SetIconButtonAction then sets its icon, tooltip and
 * accessible name.
 */
using System.Windows;
using System.Windows.Automation;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using BraneNia.Shell.Styles;

namespace BraneNia.Shell.Controls
{
    internal static class EditorToolbarButton
    {
        internal static Button IconButton()
        {
            var image = new CrispImage { Width = 16, Height = 16 };
            var button = new Button
            {
                Content = image,
                Kind = ButtonKind.Subtle,
                Width = 28,
                MinWidth = 0,
                Padding = new Thickness(4),
                Margin = new Thickness(2, 0, 0, 0)
            };
            // Keeps the icon grey exactly while the button is disabled.
            button.IsEnabledChanged += (_, e) => image.Grayscale = !(bool)e.NewValue;
            return button;
        }

        /// <summary>
        /// This only works on buttons from IconButton, since it casts Content to CrispImage. With
        /// label "Find" and shortcut "Ctrl+F", the tooltip is "Find (Ctrl+F)" and the automation
        /// name stays "Find".
        /// </summary>
        internal static void SetIconButtonAction(Button button, ImageMoniker moniker, string label, string shortcut = null)
        {
            ((CrispImage)button.Content).Moniker = moniker;
            button.ToolTip = shortcut == null ? label : $"{label} ({shortcut})";
            AutomationProperties.SetName(button, label);
        }
    }
}
