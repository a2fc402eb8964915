// Stand-in for the IDE host framework: the splash screen shown while the profile starts.
using System;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Common
{
    public static class Splasher
    {
        static Form s_form;
        static Label s_label;

        public static event EventHandler FormCreated;

        public static void Show()
        {
            s_form = new Form { Text = "ELREVIA", FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, Width = 400, Height = 120 };
            s_label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            s_form.Controls.Add(s_label);
            s_form.Shown += (s, e) => FormCreated?.Invoke(s_form, EventArgs.Empty);
            s_form.Show();
        }

        public static void SetStatusInfo(string stHeading, string stItem, int nCurrent, int nTotal)
        {
            if (s_label == null) return;
            s_label.Text = $"{stHeading}{Environment.NewLine}{stItem} ({nCurrent}/{nTotal})";
            Application.DoEvents();
        }

        public static void Close()
        {
            s_form?.Close();
            s_form = null;
            s_label = null;
        }
    }
}
