/*
 * Shows one grid row per metric of the shared analysis manager, with its shown flag, its name and
 * its optional lower and upper limits. SaveSettings writes the edited rows back. Rows and metrics
 * are paired by position, so the metric order must not change between building the dialog and
 * saving.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    /// <summary>Chooses the shown metrics and their limits (an empty cell: no limit).</summary>
    internal class ConfigureMetricsDialog : Form
    {
        readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false };

        public ConfigureMetricsDialog()
        {
            Text = Strings.ConfigureTitle;
            Width = 560;
            Height = 300;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = Strings.ColumnShown });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Strings.ColumnPOU, ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Strings.ColumnLowerLimit });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Strings.ColumnUpperLimit });
            foreach (var metric in Common.SAM.Metrics)
            {
                float lower = 0, upper = 0;
                // A limit cell stays blank when GetLowerLimit or GetUpperLimit returns false;
                // otherwise it shows the value formatted in the current culture.
                _grid.Rows.Add(metric.Shown, metric.Name, metric.GetLowerLimit(ref lower) ? lower.ToString() : "", metric.GetUpperLimit(ref upper) ? upper.ToString() : "");
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(_grid);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        /// <summary>
        /// Parses with the current culture, and empty or unparsable text gives null, meaning no
        /// limit: "abc" or "" give null.
        /// </summary>
        static float? Limit(object value) => float.TryParse(value as string, out var f) ? f : (float?)null;

        public void SaveSettings()
        {
            foreach (var pair in Common.SAM.Metrics.Zip(_grid.Rows.Cast<DataGridViewRow>(), (m, r) => new { m, r }))
            {
                // An unset check box cell holds null, and Convert.ToBoolean turns that into false.
                pair.m.Shown = Convert.ToBoolean(pair.r.Cells[0].Value);
                pair.m.SetLimits(Limit(pair.r.Cells[2].Value), Limit(pair.r.Cells[3].Value));
            }
        }
    }
}
