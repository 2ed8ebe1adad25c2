/*
 * Registers a dependency property of TValue on TOwner, with an optional default value.
 */
using System.Windows;

namespace BraneNia.Shell.Helpers
{
    internal static class Property
    {
        internal static DependencyProperty Register<TOwner, TValue>(string name, TValue defaultValue = default) =>
            DependencyProperty.Register(name, typeof(TValue), typeof(TOwner), new FrameworkPropertyMetadata(defaultValue));
    }
}
