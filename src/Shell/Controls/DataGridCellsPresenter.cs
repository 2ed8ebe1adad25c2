/*
 * Supplies this namespace's DataGridCell as the container for each cell in a row, so its
 * Space-to-edit handling applies; an item that already is such a cell is used directly.
 */
using System.Windows;

namespace BraneNia.Shell.Controls
{
    internal class DataGridCellsPresenter : System.Windows.Controls.Primitives.DataGridCellsPresenter
    {
        static DataGridCellsPresenter()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridCellsPresenter), new FrameworkPropertyMetadata(typeof(DataGridCellsPresenter)));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataGridCell();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is DataGridCell;
        }
    }
}
