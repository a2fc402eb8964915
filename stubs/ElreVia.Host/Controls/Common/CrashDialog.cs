// Stand-in for the IDE host framework: asks after a crash whether the bug report is saved and whether
// the program restarts.
using System.Windows.Forms;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.Controls.Common
{
    public class CrashDialog : Form
    {
        readonly TextBox _text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        readonly CheckBox _restart = new CheckBox { Text = "Restart ELREVIA", Dock = DockStyle.Bottom };

        public CrashDialog()
        {
            Text = "ELREVIA has crashed";
            Width = 600;
            Height = 400;
            var save = new Button { Text = "Save bug report", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.AddRange(new Control[] { _text, _restart, save, close });
            AcceptButton = save;
            CancelButton = close;
        }

        public bool Restart => _restart.Checked;

        public void SetBugReport(BugReport bugReport) => _text.Text = bugReport.Text;
    }
}
