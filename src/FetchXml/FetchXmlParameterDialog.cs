/*
 * Builds a WPF dialog in code that lists the query's parameters, one labelled text box each,
 * pre-filled with declared defaults. Execute closes it with a true result and Cancel closes it
 * through the standard cancel path. After it closes, the caller reads back only the values the
 * user changed, keyed by parameter name and kind. Element parameters get multi-line boxes for XML
 * content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BraneNia.FetchXml.Model;
using BraneNia.Shell.Controls;
using BraneNia.Shell.Styles;

namespace BraneNia.FetchXml;

/// <summary>Prompts for FetchXML ${parameter} values, pre-filled with the declared defaults.</summary>
internal sealed class FetchXmlParameterDialog : DialogWindow
{
    /// <summary>
    /// One entry per distinct name and kind, in first-appearance order; GetOverrides reads it after
    /// the dialog closes.
    /// </summary>
    private readonly List<(FetchParameter Parameter, BraneNia.Shell.Controls.TextBox Input)> fields = new();

    internal FetchXmlParameterDialog(IReadOnlyList<FetchParameter> parameters)
    {
        this.Title = "FetchXML Query Parameters";
        this.Width = 480;
        // Caps height at 600 or the work area, whichever is smaller, while the height otherwise
        // follows the content.
        this.MaxHeight = Math.Min(600, SystemParameters.WorkArea.Height);
        this.SizeToContent = SizeToContent.Height;

        var root = new DockPanel { Margin = new Thickness(16) };
        var buttons = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
        };

        var execute = new BraneNia.Shell.Controls.Button { Content = "Execute", IsDefault = true, MinWidth = 80, Kind = ButtonKind.Standard };
        execute.Click += (_, _) => this.DialogResult = true;
        buttons.Children.Add(execute);

        buttons.Children.Add(new BraneNia.Shell.Controls.Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), Kind = ButtonKind.Standard });
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var stack = new StackPanel();
        // Repeated uses of one parameter share a single box, and its default comes from the first
        // occurrence. For example, ${id} used twice as an attribute value yields one field, while
        // an element parameter also named id gets its own field.
        foreach (var group in parameters.GroupBy(parameter => (parameter.Name, parameter.IsElementParameter)))
        {
            var parameter = group.First();
            var label = parameter.IsElementParameter ? parameter.Name + " (XML)" : parameter.Name;
            stack.Children.Add(new BraneNia.Shell.Controls.TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            // Element parameters accept Return and show 3 to 8 lines; value parameters stay
            // single-line.
            var input = new BraneNia.Shell.Controls.TextBox
            {
                Text = parameter.DefaultValue ?? string.Empty,
                AcceptsReturn = parameter.IsElementParameter,
                MinLines = parameter.IsElementParameter ? 3 : 1,
                MaxLines = parameter.IsElementParameter ? 8 : 1,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 4, 0, 10),
            };
            // Gives screen readers the same label shown above the box.
            AutomationProperties.SetName(input, label);
            stack.Children.Add(input);
            fields.Add((parameter, input));
        }
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        this.Content = root;
        // Expects at least one parameter, since the first field is focused and its text selected
        // on load so typing replaces the default.
        this.Loaded += (_, _) => { var first = fields[0].Input; first.Focus(); first.SelectAll(); };
    }

    /// <summary>The name+kind keyed values that differ from their declared default.</summary>
    internal IReadOnlyDictionary<(string Name, bool IsElementParameter), string> GetOverrides()
    {
        // A null default counts as empty, so an untouched empty box is not reported. Comparison is
        // ordinal, so changing only letter case counts as an override.
        var result = new Dictionary<(string, bool), string>();
        foreach (var (parameter, input) in fields)
            if (!string.Equals(input.Text, parameter.DefaultValue ?? string.Empty, StringComparison.Ordinal))
                result[(parameter.Name, parameter.IsElementParameter)] = input.Text;
        return result;
    }
}
