/*
 * A folder of the explorer tree: a root category (Tables, Plugin Assemblies, Plugin Packages) or a
 * folder under a table (Columns, Relationships, Keys). ArtifactCategory names what it holds.
 */
namespace BraneNia.DataverseExplorer.Models
{
    internal sealed class CategoryNode : ExplorerNodeBase
    {
        public string ArtifactCategory { get; private set; }

        public void SetArtifactCategory(string category) => ArtifactCategory = category;
    }
}
