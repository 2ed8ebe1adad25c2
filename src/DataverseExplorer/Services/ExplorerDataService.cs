/*
 * Loads the explorer's nodes for the active environment: tables (through the table metadata client,
 * each with Columns, Relationships and Keys folders loaded when it is expanded), plug-in assemblies that
 * belong to no package, and plug-in packages with their assemblies. A solution id limits each list to
 * that solution's components.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Imaging;
    using BraneNia.DataverseExplorer.Models;
    using BraneNia.Environments;
    using BraneNia.OData;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Exported to MEF as IExplorerDataService, so importers get it through the interface.
    /// </summary>
    [Export(typeof(IExplorerDataService))]
    internal sealed class ExplorerDataService : IExplorerDataService
    {
        /// <summary>
        /// Tables and table children come from this client; assemblies and packages are read
        /// directly through the transport.
        /// </summary>
        private readonly IExplorerTableMetadataClient _tables;
        /// <summary>
        /// The active environment is asked for on each direct read, so a change of environment
        /// applies to the next load.
        /// </summary>
        private readonly IEnvironmentProvider _environments;
        private readonly CliWebApiTransport _transport;

        [ImportingConstructor]
        public ExplorerDataService(IExplorerTableMetadataClient tables, IEnvironmentProvider environments, CliWebApiTransport transport)
        {
            _tables = tables;
            _environments = environments;
            _transport = transport;
        }

        /// <summary>
        /// Builds one TableNode per table with no children yet; each node gets a loader, so the
        /// tree shows it as expandable and reads its folders only when expanded. A node's caption
        /// reads like "Account (account)".
        /// </summary>
        public async Task<IEnumerable<ExplorerNodeBase>> LoadTablesAsync(CancellationToken cancellationToken, Guid? solutionId = null)
        {
            var tables = await _tables.ListAsync(null, cancellationToken, solutionId).ConfigureAwait(false);
            // ToList builds the nodes once; without it each enumeration would create new nodes
            // with new loaders.
            return tables.Select(table =>
            {
                var node = new TableNode
                {
                    Id = table.LogicalName,
                    DisplayName = table.DisplayName + " (" + table.LogicalName + ")",
                    ImageMoniker = KnownMonikers.Table,
                    LogicalName = table.LogicalName,
                    EntitySetName = table.EntitySetName,
                    PrimaryIdAttribute = table.PrimaryIdAttribute,
                    PrimaryNameAttribute = table.PrimaryNameAttribute,
                };
                // The lambda captures this node, so each loader fills its own table, using the
                // token passed in at expansion.
                node.LoadChildrenAsync = token => LoadTableChildrenAsync(node, token);
                return (ExplorerNodeBase)node;
            }).ToList();
        }

        /// <summary>
        /// Replaces a table's children with three folders in the order Columns, Relationships,
        /// Keys; each folder is added even when empty.
        /// </summary>
        private async Task LoadTableChildrenAsync(TableNode table, CancellationToken cancellationToken)
        {
            // ConfigureAwait(true) resumes on the calling context, so the Children changes below
            // happen there rather than on a pool thread.
            var children = await _tables.ReadChildrenAsync(table.LogicalName, cancellationToken).ConfigureAwait(true);
            // A cancelled load stops before Children is touched, leaving the earlier children in
            // place.
            cancellationToken.ThrowIfCancellationRequested();
            var metadata = children.Metadata;
            // Clearing first makes a reload replace the folders instead of adding a second set.
            table.Children.Clear();
            Folder(table, "Columns", metadata.Columns.Select(column => new TableColumnNode
            {
                Id = column.LogicalName,
                DisplayName = column.DisplayName + " (" + column.LogicalName + ")",
                ImageMoniker = KnownMonikers.Field,
                LogicalName = column.LogicalName,
            }));
            // For many-to-one the navigation property comes from the referencing side and leads to
            // the referenced entity; for one-to-many it comes from the referenced side and leads
            // to the referencing entity. Many-to-many, or a null or empty property, gives no OData
            // relationship.
            Folder(table, "Relationships", metadata.Relations.Select(relation => new TableRelationshipNode
            {
                Id = relation.SchemaName,
                DisplayName = relation.SchemaName,
                ImageMoniker = KnownMonikers.Association,
                ReferencedEntity = relation.ReferencedEntity,
                ReferencedAttribute = relation.ReferencedAttribute,
                ReferencingEntity = relation.ReferencingEntity,
                ReferencingAttribute = relation.ReferencingAttribute,
                RelationType = TableRelationshipNode.RelationTypeOf(relation.Kind),
                // The navigation property that leads from this table to the other one.
                ODataRelationship = relation.Kind switch
                {
                    ExplorerRelationKind.ManyToOne when relation.ReferencingNavigationProperty is { Length: > 0 } navigation
                        => new ODataExplorerRelationship(navigation, relation.ReferencedEntity, relation.ReferencedNavigationProperty),
                    ExplorerRelationKind.OneToMany when relation.ReferencedNavigationProperty is { Length: > 0 } navigation
                        => new ODataExplorerRelationship(navigation, relation.ReferencingEntity, relation.ReferencingNavigationProperty),
                    _ => null,
                },
            }));
            // Key nodes take their caption from the key's display name and carry its column names
            // as given.
            Folder(table, "Keys", metadata.Keys.Select(key => new TableKeyNode
            {
                Id = key.LogicalName,
                DisplayName = key.DisplayName,
                ImageMoniker = KnownMonikers.Key,
                ODataKeyColumns = key.KeyAttributes,
            }));
        }

        /// <summary>
        /// The folder is marked ChildrenLoaded and has no loader, so expanding it reads nothing.
        /// Its Id is the table Id plus the name, such as "account/Columns", which keeps folder ids
        /// distinct between tables. Items are reparented onto the folder before the folder is
        /// attached.
        /// </summary>
        private static void Folder(ExplorerNodeBase table, string name, IEnumerable<ExplorerNodeBase> items)
        {
            var folder = new CategoryNode { Id = table.Id + "/" + name, DisplayName = name, ImageMoniker = KnownMonikers.FolderClosed, Parent = table, ChildrenLoaded = true };
            folder.SetArtifactCategory(name);
            foreach (var item in items)
            {
                item.Parent = folder;
                folder.Children.Add(item);
            }
            table.Children.Add(folder);
        }

        /// <summary>
        /// Only assemblies without a package: the _packageid_value eq null filter leaves packaged
        /// assemblies to their package's node.
        /// </summary>
        public async Task<IEnumerable<ExplorerNodeBase>> LoadAssembliesAsync(CancellationToken cancellationToken, Guid? solutionId = null)
        {
            var rows = await ReadAsync("pluginassemblies?$select=pluginassemblyid,name&$filter=_packageid_value eq null&$orderby=name", "pluginassemblyid", solutionId, cancellationToken).ConfigureAwait(false);
            return rows.Select(ToAssembly).ToList();
        }

        /// <summary>
        /// The solution id filters the packages only; each package's own loader passes null, so its
        /// assemblies are listed whether or not they are in the solution.
        /// </summary>
        public async Task<IEnumerable<ExplorerNodeBase>> LoadPackagesAsync(CancellationToken cancellationToken, Guid? solutionId = null)
        {
            var rows = await ReadAsync("pluginpackages?$select=pluginpackageid,name&$orderby=name", "pluginpackageid", solutionId, cancellationToken).ConfigureAwait(false);
            return rows.Select(row =>
            {
                var package = new PackageNode
                {
                    Id = (string)row["pluginpackageid"],
                    DisplayName = (string)row["name"],
                    ImageMoniker = KnownMonikers.NuGet,
                    PackageId = (Guid?)row["pluginpackageid"],
                };
                package.LoadChildrenAsync = async token =>
                {
                    // The package id goes into the filter as text; ConfigureAwait(true) keeps the
                    // Children changes on the calling context.
                    var assemblies = await ReadAsync("pluginassemblies?$select=pluginassemblyid,name&$filter=_packageid_value eq " + package.PackageId + "&$orderby=name", "pluginassemblyid", null, token).ConfigureAwait(true);
                    // Checked after the read and before Children is cleared, so a cancelled load
                    // leaves the earlier assemblies.
                    token.ThrowIfCancellationRequested();
                    package.Children.Clear();
                    foreach (var assembly in assemblies.Select(ToAssembly))
                    {
                        assembly.Parent = package;
                        package.Children.Add(assembly);
                    }
                };
                return (ExplorerNodeBase)package;
            }).ToList();
        }

        /// <summary>
        /// Id keeps the row's id text while AssemblyId reads it as a GUID; a row without an id gets
        /// Guid.Empty.
        /// </summary>
        private static ExplorerNodeBase ToAssembly(JObject row) => new AssemblyNode
        {
            Id = (string)row["pluginassemblyid"],
            DisplayName = (string)row["name"],
            ImageMoniker = KnownMonikers.Assembly,
            AssemblyId = (Guid?)row["pluginassemblyid"] ?? Guid.Empty,
        };

        /// <summary>The rows of a read, only those that are components of the solution when one is given.</summary>
        private async Task<IEnumerable<JObject>> ReadAsync(string path, string idField, Guid? solutionId, CancellationToken cancellationToken)
        {
            // With no active environment this throws InvalidOperationException before any request
            // is sent.
            var environment = await _environments.GetActiveEnvironmentAsync(false).ConfigureAwait(false)
                ?? throw new InvalidOperationException("No environment selected.");
            var rows = await _transport.GetValuesAsync(environment, path, cancellationToken).ConfigureAwait(false);
            // Without a solution, the rows come back unfiltered.
            if (solutionId is not { } solution)
                return rows;
            // Components of every type are read for the solution; a row stays only when its id
            // field matches one of their object ids.
            var components = await _transport.GetValuesAsync(environment,
                "solutioncomponents?$select=objectid&$filter=_solutionid_value eq " + solution.ToString("D"), cancellationToken).ConfigureAwait(false);
            var ids = new HashSet<Guid>(components.Select(component => (Guid?)component["objectid"] ?? Guid.Empty));
            // A row whose id field is missing is dropped; the result is lazy, so the filter runs
            // when the caller enumerates it.
            return rows.Where(row => (Guid?)row[idField] is { } id && ids.Contains(id));
        }
    }
}
