/*
 * Boxes a value once for SetValue; the controls' setters pass every value through it.
 */
namespace BraneNia.Shell.Helpers
{
    internal static class Boxes
    {
        internal static object Box(object value) => value;
    }
}
