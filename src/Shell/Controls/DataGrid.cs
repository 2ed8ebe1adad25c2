using System.Windows;

namespace BraneNia.Shell.Controls
{
    public class DataGrid : System.Windows.Controls.DataGrid
    {
        static DataGrid()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGrid), new FrameworkPropertyMetadata(typeof(DataGrid)));
        }

        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new DataGridRow();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is DataGridRow;
        }

        protected override void OnAutoGeneratingColumn(System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.Column is System.Windows.Controls.DataGridTextColumn textColumn)
            {
                // Each generated text column is replaced by one built from it through CreateFrom;
                // other column kinds pass through unchanged.
                e.Column = DataGridTextColumn.CreateFrom(textColumn);
            }
            base.OnAutoGeneratingColumn(e);
        }

        protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            if (e.OriginalSource is System.Windows.Controls.Primitives.DataGridColumnHeader header)
            {
                // Passing a null item scrolls only horizontally, bringing a keyboard-focused
                // column header into view without moving to any row.
                ScrollIntoView(null, header.Column);
            }
        }
    }
}
