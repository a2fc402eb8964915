/*
 * Implements the editor view of a library manager object as a tree of its items, plus a controller
 * that carries out the editor's commands. The control reads the object for display. Once a change
 * starts, it keeps one object to modify until Save hands that object back to the object manager.
 * The controller adds libraries and placeholders, shows placeholder and property lists, exports a
 * library's file and reports certificate state, always going through the control for the object
 * and the selection. The factory creates one control per project handle and object guid.
 */
namespace PELTELOR.ElreVia.LibManEditor.LibManCtrl
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using PELTELOR.ElreVia.Core;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.Objects;
    using PELTELOR.ElreVia.Core.Views;
    using PELTELOR.ElreVia.LibManObject;

    /// <summary>
    /// The editor of a library manager object: its libraries and placeholders in a tree.
    /// </summary>
    public class LibManControl : UserControl, IEditorView, IEditor
    {
        /// <summary>
        /// Each node's Tag holds its library manager item, which SelectedItem reads back.
        /// </summary>
        internal readonly TreeView LibraryTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        /// <summary>
        /// The object fetched for modification, held from the first GetObjectToModify until Save;
        /// null while nothing is being changed.
        /// </summary>
        private IMetaObject _moToModify;

        public LibManControl(int nProjectHandle, Guid objectGuid)
        {
            ProjectHandle = nProjectHandle;
            ObjectGuid = objectGuid;
            LibManViewListener = new LibManController(this);
            Controls.Add(LibraryTree);
            Reload();
        }

        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
        public IEditor Editor => this;
        public Control Control => this;
        public string Caption => APEnvironment.ObjectMgr.GetFullName(ProjectHandle, ObjectGuid);
        public ILibManViewListener LibManViewListener { get; }
        public bool IsLibraryTreeFocused => LibraryTree.ContainsFocus;
        /// <summary>
        /// Null when no node is selected or when the selected node's tag is not an item.
        /// </summary>
        internal ILibManItem SelectedItem => LibraryTree.SelectedNode?.Tag as ILibManItem;

        public ILibManObject5 GetLibManObject(bool bToModify)
        {
            return (ILibManObject5)(bToModify ? GetObjectToModify() : GetObjectToRead()).Object;
        }

        /// <summary>
        /// Fetches the object to modify once and reuses it for every later change, so several
        /// additions go into one object before Save.
        /// </summary>
        public IMetaObject GetObjectToModify() => _moToModify = _moToModify ?? APEnvironment.ObjectMgr.GetObjectToModify(ProjectHandle, ObjectGuid);

        /// <summary>
        /// While a modification is pending, reads return that modified object, so the tree and the
        /// commands see changes not yet saved.
        /// </summary>
        public IMetaObject GetObjectToRead() => _moToModify ?? APEnvironment.ObjectMgr.GetObjectToRead(ProjectHandle, ObjectGuid);

        /// <summary>
        /// Writes the pending object back with the commit flag and this editor, then drops it so
        /// the next change fetches the object again; with nothing pending it does nothing.
        /// </summary>
        public void Save(bool bCommit)
        {
            if (_moToModify != null)
            {
                APEnvironment.ObjectMgr.SetObject(_moToModify, bCommit, this);
                _moToModify = null;
            }
        }

        /// <summary>Shows the items of the object as it is stored now; the selected item stays selected.</summary>
        public void Reload()
        {
            // The id is taken before the nodes are cleared, because clearing loses the selection.
            long? selectedId = SelectedItem?.Id;
            LibraryTree.Nodes.Clear();
            foreach (ILibManItem item in GetLibManObject(false).GetAllLibraries(false))
            {
                IPlaceholderLibManItem placeholder = item as IPlaceholderLibManItem;
                // A placeholder shows as "name = resolution"; when it has no effective resolution,
                // the text ends in "= ".
                TreeNode node = LibraryTree.Nodes.Add(placeholder == null ? item.Name : placeholder.PlaceholderName + " = " + placeholder.EffectiveResolution?.DisplayName);
                node.Tag = item;
                // Comparing a long to a null id is false, so nothing is reselected when nothing
                // was selected before.
                if (item.Id == selectedId)
                {
                    LibraryTree.SelectedNode = node;
                }
            }
        }
    }

    /// <summary>The controller of the library manager editor.</summary>
    internal class LibManController : ILibManViewListener
    {
        private readonly LibManControl _control;

        internal LibManController(LibManControl control)
        {
            _control = control;
        }

        /// <summary>
        /// Resolves the selection to a library. It uses a managed item's own library, else a
        /// placeholder's effective resolution, else the library installed under the item's name.
        /// The result is null when nothing is selected or nothing matches.
        /// </summary>
        private IManagedLibrary SelectedLibrary
        {
            get
            {
                ILibManItem item = _control.SelectedItem;
                IManagedLibrary library = (item as IManagedLibManItem)?.ManagedLibrary ?? (item as IPlaceholderLibManItem)?.EffectiveResolution;
                IManagedLibraryRepository repository;
                return library ?? (item == null ? null : APEnvironment.ManagedLibraryMgr.FindLibrary(item.Name, out repository));
            }
        }

        public ILibManObject5 GetLibManObject(bool bToModify) => _control.GetLibManObject(bToModify);

        public bool IsEnabled(EEditorPosition position)
        {
            if (position == EEditorPosition.Placeholders)
            {
                // Placeholders is enabled whenever the object has any placeholder, whatever the
                // selection.
                return _control.GetLibManObject(false).GetAllLibraries(false).OfType<IPlaceholderLibManItem>().Any();
            }
            // Export needs a selection that resolves to a library; every other position needs only
            // a selected item.
            return position == EEditorPosition.Export ? SelectedLibrary != null : _control.SelectedItem != null;
        }

        /// <summary>
        /// Certificate queries need the library to be of the newer interface that reports support
        /// for verification, and they follow the current selection on each access.
        /// </summary>
        public bool HasLibraryCertificate => SelectedLibrary is IManagedLibrary6 && ((IManagedLibrary6)SelectedLibrary).SupportsVerification;

        public bool HasLibraryUntrustedSelfSignedCertificate => HasLibraryCertificate && !((IManagedLibrary6)SelectedLibrary).IsVerified();

        public void TrustSelfSignedCertificate()
        {
            // Trusting needs the user's certificate store, which this installation does not have: the library stays untrusted.
            throw new InvalidOperationException(string.Format(Strings.NoCertificateStore, SelectedLibrary?.DisplayName ?? _control.SelectedItem?.Name));
        }

        public void ShowPlaceholders()
        {
            // Each row pairs a placeholder name with its effective resolution, falling back to the
            // default resolution text when there is none.
            ShowList(Strings.PlaceholdersCommandName, _control.GetLibManObject(false).GetAllLibraries(false).OfType<IPlaceholderLibManItem>()
                .Select(p => new[] { p.PlaceholderName, p.EffectiveResolution?.DisplayName ?? p.DefaultResolution }).ToArray());
        }

        public void ShowPropertiesDialog()
        {
            // Needs a selected item, which IsEnabled checks for Properties; the library rows stay
            // empty when the selection resolves to no library.
            ILibManItem item = _control.SelectedItem;
            IManagedLibrary library = SelectedLibrary;
            ShowList(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "Properties_Name"), new[]
            {
                new[] { "Name", item.Name },
                new[] { "Namespace", item.Namespace },
                new[] { "Library", library?.DisplayName },
                new[] { "Company", library?.Company },
                new[] { "Version", library?.Version?.ToString() },
            });
        }

        private static void ShowList(string stTitle, string[][] rows)
        {
            // A modal two-column list owned by the host frame, disposed once it is closed.
            using (Form dialog = new Form { Text = stTitle.TrimEnd('.') })
            {
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, Name = "List" };
                list.Columns.Add("", 200);
                list.Columns.Add("", 300);
                list.Items.AddRange(rows.Select(r => new ListViewItem(r)).ToArray());
                dialog.Controls.Add(list);
                dialog.Controls.Add(new Button { Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom });
                dialog.ShowDialog(APEnvironment.FrameForm);
            }
        }

        /// <summary>Copies the selected library's file to the file the user names.</summary>
        public void Export()
        {
            IManagedLibrary library = SelectedLibrary;
            IManagedLibraryRepository repository;
            // The lookup is made to learn which repository holds the library. That repository's
            // file path is then used both as the suggested name and as the copy source.
            APEnvironment.ManagedLibraryMgr.FindLibrary(library.DisplayName, out repository);
            using (Form dialog = new Form { Text = Strings.ExportLibraryCommand_Name.TrimEnd('.') })
            {
                TextBox fileBox = new TextBox { Dock = DockStyle.Top, Name = "File", Text = Path.GetFileName(repository.GetFilePath(library)) };
                Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                dialog.Controls.Add(fileBox);
                dialog.Controls.Add(okButton);
                dialog.AcceptButton = okButton;
                if (dialog.ShowDialog(APEnvironment.FrameForm) == DialogResult.OK)
                {
                    // Overwrites an existing file; a bare file name is resolved against the
                    // current working directory.
                    File.Copy(repository.GetFilePath(library), fileBox.Text, true);
                }
            }
        }

        public long[] AddManagedLibraries(string[] libraryNames, string[] namespaces, bool bCheckInstalled)
        {
            IManagedLibraryRepository repository;
            // With bCheckInstalled false, no name is looked up; otherwise the first name not found
            // stops the add before anything changes.
            string stMissing = libraryNames.FirstOrDefault(st => bCheckInstalled && APEnvironment.ManagedLibraryMgr.FindLibrary(st, out repository) == null);
            if (stMissing != null)
            {
                throw new ArgumentException(string.Format(Strings.LibraryNotFound, stMissing));
            }
            // Each item is created on the object to modify, so asking for it here fetches the
            // object for modification.
            return Add(libraryNames.Select(st => ((ILibManObject2)_control.GetLibManObject(true)).CreateManagedLibManItem(st, -1)).ToList());
        }

        public long[] AddPlaceholderLibraries(string[] placeholderNames, string[] defaultResolutions, string[] namespaces)
        {
            // defaultResolutions is read at the same index as placeholderNames, so it must be at
            // least as long.
            return Add(placeholderNames.Select((st, i) => _control.GetLibManObject(true).CreatePlaceholderLibManItem(st, defaultResolutions[i], -1)).ToList());
        }

        private long[] Add(System.Collections.Generic.List<ILibManItem> items)
        {
            // All items go into the same modified object and are checked against its items as each
            // one is processed; an item the object refuses with a negative result also reports -1.
            ILibManObject lmo = _control.GetLibManObject(true);
            // An item of a name that is already there is not added again: its id is -1.
            long[] ids = items.Select(item => lmo.GetAllLibraries(false).Any(i => string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase)) ? -1 : lmo.Add(item) < 0 ? -1 : item.Id).ToArray();
            // Saving with commit ends the pending modification, so the next change fetches the
            // object again.
            _control.Save(true);
            return ids;
        }
    }

    /// <summary>Makes the editor views of library manager objects.</summary>
    [TypeGuid("{5E0C7A1D-2B94-4F3E-8D61-A97C3B0E5F28}")]
    public class LibManEditorViewFactory : IEditorViewFactory
    {
        public Type ObjectType => typeof(LibManObject);

        /// <summary>
        /// Each call creates a new control for that project handle and object.
        /// </summary>
        public IEditorView Create(int nProjectHandle, Guid objectGuid)
        {
            return new LibManControl(nProjectHandle, objectGuid);
        }
    }
}
