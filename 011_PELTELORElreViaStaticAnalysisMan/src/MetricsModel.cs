/*
 * Backs the tree table of metric results with one row node per POU built from the calculated
 * results. It gives the view the column names, one shared renderer and the rows, and reassigns
 * _view.Model after each change so the view picks up the new rows. Columns are fixed when the
 * model is built: column c > 0 is the (c−1)-th metric shown at that moment, and the row nodes read
 * their cells through GetMetric. Refill rebuilds and optionally sorts the rows; Export turns them
 * into text, and Print pages that text onto a printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    /// <summary>The metrics table: column 0 names the POU, each further column is one shown metric.</summary>
    public class MetricsModel : ITreeTableModel
    {
        readonly TreeTableView _view;
        readonly Dictionary<ISignature, Dictionary<Guid, IMetricResult>> _results;
        /// <summary>
        /// Taken once per model, so changing Shown later only affects the columns of a model built
        /// afterwards.
        /// </summary>
        readonly List<IStandardMetric> _metrics = Common.SAM.Metrics.Where(m => m.Shown).ToList();
        readonly List<MetricsResultNode> _children = new List<MetricsResultNode>();
        readonly ColoredLabelTreeTableViewRenderer _renderer;

        public MetricsModel(TreeTableView view, Dictionary<ISignature, Dictionary<Guid, IMetricResult>> results, IScope scope)
        {
            _view = view;
            _results = results;
            Scope = scope;
            _renderer = new ColoredLabelTreeTableViewRenderer(this);
        }

        public IScope Scope { get; }
        public Guid GuidLastSortedMetrix { get; private set; }
        public bool LastSortedAscending { get; set; }

        public int ColumnCount => _metrics.Count + 1;
        public string GetColumnName(int nColumnIndex) => nColumnIndex == 0 ? Strings.ColumnPOU : _metrics[nColumnIndex - 1].ShortName;
        public int ChildCount => _children.Count;
        public MetricsResultNode GetChild(int nIndex) => _children[nIndex];
        ITreeTableNode ITreeTableModel.GetChild(int nIndex) => GetChild(nIndex);
        public LabelTreeTableViewRenderer GetColumnRenderer(int nColumnIndex) => _renderer;

        /// <summary>The metric of that column; null for column 0 and columns out of range.</summary>
        public IStandardMetric GetMetric(int nColumnIndex) => nColumnIndex > 0 && nColumnIndex <= _metrics.Count ? _metrics[nColumnIndex - 1] : null;

        public MetricsResultNode GetModelNode(TreeTableViewNode node) => _view.GetModelNode(node) as MetricsResultNode;

        /// <summary>
        /// Checks whether any selected view node maps, by reference, to the row at that index.
        /// </summary>
        public bool IsSelected(int nIndex) => _view.SelectedNodes.Any(n => _view.GetModelNode(n) == _children[nIndex]);

        /// <summary>One row per POU in name order, then sorted by the given metric again (Guid.Empty: by name).</summary>
        public void Refill(Guid sortedMetric)
        {
            // Rows start in case-insensitive name order; with null results the table stays empty.
            _children.Clear();
            if (_results != null)
                _children.AddRange(_results.OrderBy(r => r.Key.OrgName, StringComparer.OrdinalIgnoreCase).Select(r => new MetricsResultNode(this, r.Key, r.Value)));
            // Sort flips the direction on each call, so refilling with a metric sorts opposite to
            // the previous sort.
            if (sortedMetric != Guid.Empty)
                Sort(sortedMetric);
            else
                _view.Model = this;
        }

        /// <summary>Sorts by the metric's column (Guid.Empty: the name column); every call turns the direction round.</summary>
        public void Sort(Guid metricGuid)
        {
            // A new model starts with false, so its first sort is ascending and a second call
            // descends.
            LastSortedAscending = !LastSortedAscending;
            GuidLastSortedMetrix = metricGuid;
            // A GUID that is not among this model's metrics gives FindIndex −1, so the rows are
            // sorted by column 0, the name.
            int nColumn = metricGuid == Guid.Empty ? 0 : _metrics.FindIndex(m => m.MetricGuid == metricGuid) + 1;
            var comparer = new MetricsColumnComparer(nColumn, LastSortedAscending);
            // Array.Sort needs an array, so the rows are sorted in a copy and written back in the
            // new order.
            var sorted = _children.ToArray();
            Array.Sort(sorted, comparer);
            _children.Clear();
            _children.AddRange(sorted);
            _view.Model = this;
        }

        public void Clear()
        {
            _children.Clear();
            _view.Model = this;
        }

        /// <summary>A header line and one line per row, cells joined by the separator; bQuoteTexts puts the texts in double quotes (CSV).</summary>
        public void Export(StringBuilder sb, string stSeparator, bool bQuoteTexts)
        {
            // CSV quoting doubles inner quotes: a"b becomes "a""b".
            Func<string, string> text = st => bQuoteTexts ? "\"" + st.Replace("\"", "\"\"") + "\"" : st;
            // The header uses the metrics' full names, not the short column headers.
            sb.AppendLine(string.Join(stSeparator, Enumerable.Range(0, ColumnCount).Select(c => text(c == 0 ? GetColumnName(0) : GetMetric(c).Name))));
            foreach (var node in _children)
                sb.AppendLine(string.Join(stSeparator, Enumerable.Range(0, ColumnCount).Select(c => c == 0 ? text(node.Signature.OrgName) : (string)node.GetValue(c))));
        }

        /// <summary>Prints the table as tab-separated lines on the printer the user chooses.</summary>
        public void Print()
        {
            var sb = new StringBuilder();
            Export(sb, "\t", false);
            // Splits on the line ending that AppendLine wrote. The text ends with one, so the last
            // element is an empty line.
            var lines = sb.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Captured by the page handler, so each printed page resumes at the first line the
            // previous page did not fit.
            int nLine = 0;
            using (var document = new PrintDocument())
            using (var dialog = new PrintDialog { Document = document })
            {
                document.PrintPage += (s, e) =>
                {
                    float y = e.MarginBounds.Top;
                    var font = _view.Font;
                    var tabs = new StringFormat();
                    // The first tab stop is 150 units in, for the name column; each further stop
                    // is 80 units after the previous one.
                    tabs.SetTabStops(0, new[] { 150f, 80f });
                    // A line is drawn only while it fits completely above the bottom margin.
                    for (; nLine < lines.Length && y + font.Height <= e.MarginBounds.Bottom; nLine++, y += font.Height)
                        e.Graphics.DrawString(lines[nLine], font, Brushes.Black, e.MarginBounds.Left, y, tabs);
                    // Another page is requested while lines remain.
                    e.HasMorePages = nLine < lines.Length;
                };
                if (dialog.ShowDialog() == DialogResult.OK)
                    document.Print();
            }
        }
    }
}
