/*
 * Adds a "Generate OData request" submenu to table nodes in the explorer, with one entry for each
 * of GET, PATCH, POST and DELETE. All four entries share one async command and differ only in the
 * RequestTarget they carry, which holds the entity set, the HTTP method and the node's session
 * token. When an entry runs, CreateTemplate builds the request text and its file name, and the
 * result opens as a new document. If the session token is cancelled, the command is disabled and
 * the run ends quietly. Other failures are logged and shown in a message box.
 */
using CommunityToolkit.Mvvm.Input;
using Community.VisualStudio.Toolkit;
using System;
using BraneNia.CodeGen.CustomApi;
using BraneNia.DataverseExplorer.Models;
using BraneNia.Logging.Compatibility;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace BraneNia.DataverseExplorer.Services
{
    [Export(typeof(IExplorerCommandProvider))]
    internal sealed class TableODataCommandProvider : IExplorerCommandProvider
    {
        private readonly ILogger _logger;
        /// <summary>
        /// One command instance serves every menu item this provider creates, so per-item data must
        /// travel in CommandParameter, not in fields.
        /// </summary>
        private readonly AsyncRelayCommand<RequestTarget> _command;

        [ImportingConstructor]
        public TableODataCommandProvider(ILogger<TableODataCommandProvider> logger)
        {
            _logger = logger;
            // The predicate is checked when the command is queried, so items for a session whose
            // token has been cancelled report themselves as unavailable.
            _command = new AsyncRelayCommand<RequestTarget>(executeAsync, static target => target != null && !target.Token.IsCancellationRequested);
        }

        public IEnumerable<ExplorerMenuItem> GetCommands(ExplorerNodeBase node)
        {
            // Nodes other than tables, and tables whose EntitySetName is null or blank, get no
            // menu at all, because the request URL is built from that name.
            if (node is not TableNode table || string.IsNullOrWhiteSpace(table.EntitySetName))
            {
                yield break;
            }

            var entitySet = table.EntitySetName;
            yield return new ExplorerMenuItem
            {
                Header = "Generate OData request",
                Children =
                [
                    menuItem("GET"),
                    menuItem("PATCH"),
                    menuItem("POST"),
                    menuItem("DELETE")
                ]
            };

            // This local function captures entitySet and node, so each child gets the session
            // token of the node it was built for.
            ExplorerMenuItem menuItem(string method) => new()
            {
                Header = method,
                Command = _command,
                CommandParameter = new RequestTarget(entitySet, method, node.SessionToken)
            };
        }

        private async Task executeAsync(RequestTarget target)
        {
            // This repeats the can-execute check, because the command may still be invoked after
            // the session has ended.
            if (target == null || target.Token.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // Cancellation counts as silent only when the target's own token caused it; an
                // OperationCanceledException from any other source falls to the general handler
                // and is reported.
                await GeneratedExplorerDocument.OpenAsync(CreateTemplate(target.EntitySet, target.Method), "OData request", target.Token);
            }
            catch (OperationCanceledException) when (target.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Table OData request generation failed.");
                await VS.MessageBox.ShowErrorAsync("BraneNia", "OData request generation failed. " + ex.Message);
            }
        }

        internal static GeneratedClient CreateTemplate(string entitySet, string method)
        {
            // Only these four methods are accepted, and any other value throws. In the PATCH and
            // DELETE templates, {{rowId}} is left as a placeholder for the user to fill in.
            string body = method switch
            {
                "GET" => "# @assert status == 200\nGET /" + entitySet + "?$top=10\n",
                "PATCH" => "# Set @rowId = <row GUID> before executing.\n# Add the columns to update to the JSON body.\n# @assert status == 204\nPATCH /" + entitySet + "({{rowId}})\nIf-Match: *\nContent-Type: application/json\n\n{}\n",
                "POST" => "# Add the columns for the new row to the JSON body.\n# @assert status == 204\nPOST /" + entitySet + "\nContent-Type: application/json\n\n{}\n",
                "DELETE" => "# Set @rowId = <row GUID> before executing.\n# @assert status == 204\nDELETE /" + entitySet + "({{rowId}})\n",
                _ => throw new ArgumentOutOfRangeException(nameof(method))
            };
            // For example, "accounts" with "PATCH" gives "accounts-patch.odata". The templates use
            // "\n" only, so each line break becomes exactly one platform newline.
            return new GeneratedClient(entitySet + "-" + method.ToLowerInvariant() + ".odata", body.Replace("\n", Environment.NewLine));
        }

        private sealed record RequestTarget(string EntitySet, string Method, System.Threading.CancellationToken Token);
    }
}
