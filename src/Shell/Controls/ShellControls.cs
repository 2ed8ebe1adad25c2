/*
 * The themed Shell controls that the editors, dialogs and the explorer build: each points its
 * default style key at its own type, so the matching style in Themes/Generic.xaml applies.
 */
using System.Windows;
using System.Windows.Controls;
using BraneNia.Shell.Styles;

namespace BraneNia.Shell.Controls
{
    /// <summary>
    /// A static constructor runs once, before the type is first used, so the style key override is
    /// in place before any instance looks up its style.
    /// </summary>
    public class ContextMenu : System.Windows.Controls.ContextMenu
    {
        static ContextMenu() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ContextMenu), new FrameworkPropertyMetadata(typeof(ContextMenu)));
    }

    public class MenuItem : System.Windows.Controls.MenuItem
    {
        static MenuItem() => DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuItem), new FrameworkPropertyMetadata(typeof(MenuItem)));
    }

    public class Separator : System.Windows.Controls.Separator
    {
        static Separator() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Separator), new FrameworkPropertyMetadata(typeof(Separator)));
    }

    public class TextBlock : System.Windows.Controls.TextBlock
    {
        static TextBlock() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(typeof(TextBlock)));
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
        static TextBox() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
    }

    public class TreeView : System.Windows.Controls.TreeView
    {
        static TreeView() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeView), new FrameworkPropertyMetadata(typeof(TreeView)));

        /// <summary>
        /// Items get this assembly's TreeViewItem as their container, so they take its themed
        /// style; an item that already is a TreeViewItem, of either class, is used as it is.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride() => new TreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItem;
    }

    public class TreeViewItem : System.Windows.Controls.TreeViewItem
    {
        static TreeViewItem() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeViewItem), new FrameworkPropertyMetadata(typeof(TreeViewItem)));

        /// <summary>Height of the item's own header row, without its children.</summary>
        public double HeaderHeight => GetTemplateChild("PART_Header") is FrameworkElement header ? header.ActualHeight : ActualHeight;

        /// <summary>
        /// Nested items get the same themed container as top-level ones.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride() => new TreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItem;
    }

    /// <summary>
    /// There is no style key override here, so it keeps the look of the Visual Studio platform
    /// dialog window.
    /// </summary>
    public class DialogWindow : Microsoft.VisualStudio.PlatformUI.DialogWindow
    {
    }

    /// <summary>A button that opens its DropDown menu below itself when clicked.</summary>
    public class DropDownButton : Button
    {
        /// <summary>
        /// Defaults to null; a button with no menu just raises Click.
        /// </summary>
        public static readonly DependencyProperty DropDownProperty =
            Helpers.Property.Register<DropDownButton, System.Windows.Controls.ContextMenu>(nameof(DropDown));

        /// <summary>
        /// Defaults to false; it is only stored here, and nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty ShowDropDownGlyphProperty =
            Helpers.Property.Register<DropDownButton, bool>(nameof(ShowDropDownGlyph));

        static DropDownButton() => DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton), new FrameworkPropertyMetadata(typeof(DropDownButton)));

        public System.Windows.Controls.ContextMenu DropDown
        {
            get => (System.Windows.Controls.ContextMenu)GetValue(DropDownProperty);
            set => SetValue(DropDownProperty, value);
        }

        public bool ShowDropDownGlyph
        {
            get => (bool)GetValue(ShowDropDownGlyphProperty);
            // Boxes.Box passes the value through unchanged, so SetValue receives the boxed bool.
            set => SetValue(ShowDropDownGlyphProperty, Helpers.Boxes.Box(value));
        }

        /// <summary>
        /// base.OnClick runs first, so Click handlers and any bound command run before the menu
        /// opens. The menu is then anchored to this button and opens below it.
        /// </summary>
        protected override void OnClick()
        {
            base.OnClick();
            if (DropDown is { } menu)
            {
                menu.PlacementTarget = this;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }
    }

    /// <summary>A progress bar that moves while IsRunning is set.</summary>
    public class ProgressControl : ProgressBar
    {
        /// <summary>
        /// Defaults to BarIndeterminate, the only ProgressKind value.
        /// </summary>
        public static readonly DependencyProperty KindProperty =
            Helpers.Property.Register<ProgressControl, ProgressKind>(nameof(Kind), ProgressKind.BarIndeterminate);

        /// <summary>
        /// Registered directly rather than through Helpers.Property because it needs a change
        /// callback. Each change copies the new value to IsIndeterminate, so the bar animates only
        /// while running.
        /// </summary>
        public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
            nameof(IsRunning), typeof(bool), typeof(ProgressControl),
            new FrameworkPropertyMetadata(false, (owner, e) => ((ProgressControl)owner).IsIndeterminate = (bool)e.NewValue));

        static ProgressControl() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressControl), new FrameworkPropertyMetadata(typeof(ProgressControl)));

        public ProgressKind Kind
        {
            get => (ProgressKind)GetValue(KindProperty);
            set => SetValue(KindProperty, Helpers.Boxes.Box(value));
        }

        public bool IsRunning
        {
            get => (bool)GetValue(IsRunningProperty);
            set => SetValue(IsRunningProperty, Helpers.Boxes.Box(value));
        }
    }

    public class DataGridRow : System.Windows.Controls.DataGridRow
    {
        static DataGridRow() => DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridRow), new FrameworkPropertyMetadata(typeof(DataGridRow)));
    }

    /// <summary>A text column whose cells start editing on Space (see DataGridCell).</summary>
    public class DataGridTextColumn : System.Windows.Controls.DataGridTextColumn
    {
        /// <summary>A copy of a generated text column: header, binding, sorting, width and read-only state.</summary>
        public static DataGridTextColumn CreateFrom(System.Windows.Controls.DataGridTextColumn column) => new DataGridTextColumn
        {
            Header = column.Header,
            Binding = column.Binding,
            SortMemberPath = column.SortMemberPath,
            CanUserSort = column.CanUserSort,
            Width = column.Width,
            IsReadOnly = column.IsReadOnly,
        };
    }
}
