/*
 * The look the Shell controls share: button and progress kinds, the theme colour keys and the
 * standard spacing, taken from the Visual Studio environment colours.
 */
using System.Windows;
using Microsoft.VisualStudio.PlatformUI;

namespace BraneNia.Shell.Styles
{
    public enum ButtonKind
    {
        Standard,
        Subtle,
    }

    public enum ProgressKind
    {
        BarIndeterminate,
    }

    public static class ShellColors
    {
        public static object TextFillPrimaryBrushKey => EnvironmentColors.ToolWindowTextBrushKey;
    }

    public static class Spacings
    {
        public static Thickness S { get; } = new Thickness(8);
    }
}
