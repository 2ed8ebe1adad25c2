/*
 * Adds a single "Generate FetchXML query" item to table nodes whose logical name passes
 * FetchXmlExplorerDragItem.IsLogicalName. The table name and its primary column are captured when
 * the menu is built, together with the session token. When the item runs, it opens a starter query
 * file as a new document. Cancellation of that token disables the command and ends a run quietly.
 * Other errors are logged and shown to the user.
 */
using CommunityToolkit.Mvvm.Input;
using Community.VisualStudio.Toolkit;
using System;
using BraneNia.CodeGen.CustomApi;
using BraneNia.DataverseExplorer.Models;
using BraneNia.FetchXml;
using BraneNia.Logging.Compatibility;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace BraneNia.DataverseExplorer.Services
{
    [Export(typeof(IExplorerCommandProvider))]
    internal sealed class TableFetchXmlCommandProvider : IExplorerCommandProvider
    {
        private readonly ILogger _logger;
        private readonly AsyncRelayCommand<TableTarget> _command;

        [ImportingConstructor]
        public TableFetchXmlCommandProvider(ILogger<TableFetchXmlCommandProvider> logger)
        {
            _logger = logger;
            _command = new AsyncRelayCommand<TableTarget>(executeAsync, static target => target != null && !target.Token.IsCancellationRequested);
        }

        public IEnumerable<ExplorerMenuItem> GetCommands(ExplorerNodeBase node)
        {
            // Tables with a missing or rejected logical name get no item, so CreateQuery never
            // receives such a name through this path.
            if (node is not TableNode table || !FetchXmlExplorerDragItem.IsLogicalName(table.LogicalName))
            {
                yield break;
            }

            yield return new ExplorerMenuItem
            {
                Header = "Generate FetchXML query",
                Command = _command,
                CommandParameter = new TableTarget(table.LogicalName, FetchXmlExplorerDragItem.PrimaryColumnFor(table), table.SessionToken)
            };
        }

        private async Task executeAsync(TableTarget target)
        {
            // This guards against execution after the session token has been cancelled.
            if (target == null || target.Token.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // A cancellation caused by the target's own token is swallowed; all other
                // exceptions, including cancellations from other tokens, are logged and reported.
                await GeneratedExplorerDocument.OpenAsync(CreateTemplate(target.Table, target.Column), "FetchXML query", target.Token);
            }
            catch (OperationCanceledException) when (target.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Table FetchXML query generation failed.");
                await VS.MessageBox.ShowErrorAsync("BraneNia", "FetchXML query generation failed. " + ex.Message);
            }
        }

        internal static GeneratedClient CreateTemplate(string table, string column)
        {
            // The query uses platform newlines and a two-space indent. The file name is the table
            // name plus ".fetch", so "account" becomes "account.fetch".
            return new GeneratedClient(table + ".fetch", FetchXmlExplorerDropEdit.CreateQuery(table, column, Environment.NewLine, "  "));
        }

        private sealed record TableTarget(string Table, string Column, System.Threading.CancellationToken Token);
    }
}
