/*
 * Builds a dialog whose tree shows each repository of the library manager as a top-level node
 * labelled "name (root folder)", with one child node per library display name; the tree is fully
 * expanded and a Close button docked at the bottom returns Cancel.
 */
namespace PELTELOR.ElreVia.LibManEditor
{
    using System.Windows.Forms;
    using PELTELOR.ElreVia.LibManObject;

    /// <summary>
    /// Shows the library repositories and their installed libraries.
    /// </summary>
    public class LibraryRepositoryDialog : Form
    {
        internal readonly TreeView LibraryTree = new TreeView { Dock = DockStyle.Fill };

        public LibraryRepositoryDialog()
        {
            // The title is the command's name with any trailing dots trimmed, so a name ending in
            // "..." shows without them.
            Text = Strings.LibraryRepositoryCommand_Name.TrimEnd('.');
            foreach (IManagedLibraryRepository repository in APEnvironment.ManagedLibraryMgr.GetAllRepositories())
            {
                TreeNode node = LibraryTree.Nodes.Add(repository.Name + " (" + repository.RootFolder + ")");
                foreach (IManagedLibrary library in repository.GetAllLibraries())
                {
                    node.Nodes.Add(library.DisplayName);
                }
            }
            LibraryTree.ExpandAll();
            Controls.Add(LibraryTree);
            Controls.Add(new Button { Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom });
        }
    }
}
