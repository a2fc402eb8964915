// Stand-in for the IDE host framework: the "please wait" window shown while plug-ins load or deferred
// installations are completed.
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Common
{
    public class PleaseWaitForm : Form
    {
        public Label _label1 = new Label { Dock = DockStyle.Fill, Text = "Please wait..." };
        public Label _labelDI = new Label { Dock = DockStyle.Fill, Text = "Completing deferred installations..." };

        public PleaseWaitForm(bool bDeferredInstallations = false)
        {
            Text = "ELREVIA";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Width = 360;
            Height = 120;
            Controls.Add(bDeferredInstallations ? _labelDI : _label1);
        }
    }
}
