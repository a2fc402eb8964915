namespace PELTELOR.ElreVia.LibManEditor.AddManagedLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using PELTELOR.ElreVia.LibManObject;

    /// <summary>
    /// Lets the user pick installed libraries; the result is the batch arguments of the add command. Each library
    /// is added through a placeholder named after its title, with the library as default resolution.
    /// </summary>
    public class AddManagedLibraryDialog2 : Form
    {
        internal readonly ListBox LibraryList = new ListBox { Dock = DockStyle.Fill };
        internal readonly Button OkButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };

        protected AddManagedLibraryDialog2(bool bMultiSelect, string[] preselection)
        {
            Text = Strings.AddManagedLibrary_Name.TrimEnd('.');
            LibraryList.SelectionMode = bMultiSelect ? SelectionMode.MultiExtended : SelectionMode.One;
            foreach (IManagedLibrary library in APEnvironment.ManagedLibraryMgr.GetAllLibraries(false))
            {
                LibraryList.Items.Add(library.DisplayName);
                if (preselection != null && preselection.Contains(library.DisplayName))
                {
                    LibraryList.SelectedItems.Add(library.DisplayName);
                }
            }
            Controls.Add(LibraryList);
            Controls.Add(OkButton);
            AcceptButton = OkButton;
        }

        protected virtual IEnumerable<string> GetArguments(IManagedLibrary library)
        {
            return new[] { "--placeholder", library.Title, "--defaultresolution", library.DisplayName };
        }

        /// <summary>
        /// Shows the dialog for the library manager of that object; null when it was cancelled.
        /// </summary>
        public static string[] CreateAndShowDialog(Form owner, int nProjectHandle, Guid objectGuid)
        {
            return Show(new AddManagedLibraryDialog2(true, null), owner);
        }

        protected static string[] Show(AddManagedLibraryDialog2 dialog, Form owner)
        {
            using (dialog)
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK || dialog.LibraryList.SelectedItems.Count == 0)
                {
                    return null;
                }
                IManagedLibraryRepository repository;
                return dialog.LibraryList.SelectedItems.Cast<string>()
                    .SelectMany(st => dialog.GetArguments(APEnvironment.ManagedLibraryMgr.FindLibrary(st, out repository))).ToArray();
            }
        }
    }

    /// <summary>
    /// Picks libraries that are added directly, not through a placeholder.
    /// </summary>
    public class AddLibraryWithoutPlaceholderDialog : AddManagedLibraryDialog2
    {
        private AddLibraryWithoutPlaceholderDialog(bool bMultiSelect, string[] preselection) : base(bMultiSelect, preselection)
        {
            Text = Strings.AddManagedLibraryWithoutPlaceholder_Name.TrimEnd('.');
        }

        protected override IEnumerable<string> GetArguments(IManagedLibrary library)
        {
            return new[] { "--library", library.DisplayName };
        }

        public static string[] CreateAndShowDialog(Form owner, string[] preselection, bool bMultiSelect, int nProjectHandle, Guid objectGuid)
        {
            return Show(new AddLibraryWithoutPlaceholderDialog(bMultiSelect, preselection), owner);
        }
    }
}
