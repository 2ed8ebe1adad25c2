/*
 * A grid cell that lets Space start editing an editable text cell, the same way F2 does.
 */
using System.Windows;
using System.Windows.Input;

using static BraneNia.Shell.Helpers.Property;

namespace BraneNia.Shell.Controls
{
    internal class DataGridCell : System.Windows.Controls.DataGridCell
    {
        public static readonly DependencyProperty OwnerProperty = Register<DataGridCell, DataGrid>(nameof(Owner));
        public DataGrid Owner
        {
            get { return (DataGrid)GetValue(OwnerProperty); }
            set { SetValue(OwnerProperty, value); }
        }

        static DataGridCell()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridCell), new FrameworkPropertyMetadata(typeof(DataGridCell)));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only this namespace's DataGridTextColumn counts here. Space is swapped for a
            // synthetic F2 event handed to the Owner's BeginEdit. If Owner is null, Space is still
            // marked handled, so no edit starts and the base handler is skipped.
            if (e.Key == Key.Space && Column is DataGridTextColumn && !IsReadOnly)
            {
                e.Handled = true;
                var editArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.F2);
                Owner?.BeginEdit(editArgs);
            }

            if (!e.Handled)
            { 
                base.OnKeyDown(e);
            }
        }
    }
}
