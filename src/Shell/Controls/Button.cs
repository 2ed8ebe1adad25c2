/*
 * A themed button that uses its own default style and adds two dependency properties, CornerRadius
 * and Kind. Both setters pass the value through Box before SetValue, and the getters cast it back.
 */
using System.Windows;
using System.Windows.Controls;
using BraneNia.Shell.Styles;

using static BraneNia.Shell.Helpers.Boxes;

namespace BraneNia.Shell.Controls
{
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty CornerRadiusProperty =
            Helpers.Property.Register<Button, System.Windows.CornerRadius>(nameof(CornerRadius));

        /// <summary>
        /// A button that never sets Kind reports ButtonKind.Standard, because that is the
        /// registered default.
        /// </summary>
        public static readonly DependencyProperty KindProperty =
            Helpers.Property.Register<Button, ButtonKind>(nameof(Kind), ButtonKind.Standard);

        static Button()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
        }

        public System.Windows.CornerRadius CornerRadius
        {
            get => (System.Windows.CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, Box(value));
        }

        public ButtonKind Kind
        {
            get => (ButtonKind)GetValue(KindProperty);
            set => SetValue(KindProperty, Box(value));
        }
    }
}
