/*
 * Shows a list of the installed profiles, taken from the *.profile files in the component
 * manager's profiles folder. Entries are listed by file name without extension and sorted. The
 * first entry starts selected, and the caller reads Profile after the dialog closes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Main.Properties;

namespace PELTELOR.ElreVia.Main
{
    /// <summary>Lets the user pick one of the installed profiles when none is given on the command line.</summary>
    class SelectProfileDialog : Form
    {
        readonly ListBox _list = new ListBox { Dock = DockStyle.Fill };

        public SelectProfileDialog()
        {
            Text = Resources.SelectProfile;
            Width = 360;
            Height = 300;
            StartPosition = FormStartPosition.CenterScreen;
            var stFolder = ComponentManager.Singleton.ProfilesFolder;
            // A missing folder leaves the list empty instead of making GetFiles throw.
            if (Directory.Exists(stFolder))
                _list.Items.AddRange(Directory.GetFiles(stFolder, "*.profile").Select(Path.GetFileNameWithoutExtension).OrderBy(s => s).ToArray<object>());
            // Selecting index 0 of an empty list would throw, hence the count test.
            if (_list.Items.Count != 0)
                _list.SelectedIndex = 0;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            var cancel = new Button { Text = Resources.Cancel, DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            // Double-clicking an entry confirms like OK, because setting DialogResult on a modal
            // form closes it.
            _list.DoubleClick += (s, e) => { if (_list.SelectedItem != null) DialogResult = DialogResult.OK; };
            Controls.AddRange(new Control[] { _list, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Null when the list is empty or nothing is selected, even after OK.
        /// </summary>
        public string Profile => _list.SelectedItem as string;
    }
}
