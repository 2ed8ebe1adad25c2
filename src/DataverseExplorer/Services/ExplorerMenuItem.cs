/*
 * Immutable description of one context-menu entry, set through init-only properties; Header
 * defaults to empty, IsEnabled to true and Children to an empty list for nesting.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System.Collections.Generic;
    using System.Windows.Input;

    internal sealed class ExplorerMenuItem
    {
        public string Header { get; init; } = string.Empty;
        public string ToolTip { get; init; }
        public bool IsEnabled { get; init; } = true;
        public ICommand Command { get; init; }
        public object CommandParameter { get; init; }
        public IReadOnlyList<ExplorerMenuItem> Children { get; init; } = [];
    }
}
