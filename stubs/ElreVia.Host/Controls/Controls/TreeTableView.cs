// Stand-in for the IDE host framework: the tree table view (a details list, one row per model node, one cell
// per column) and the label renderer that draws a cell's value as text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    [Flags]
    public enum CellBoundsPortion { TextCell = 1, Margin = 2, EntireCell = TextCell | Margin }

    public class TreeTableView : ListView
    {
        ITreeTableModel _model;

        public TreeTableView()
        {
            View = System.Windows.Forms.View.Details;
            FullRowSelect = true;
            OwnerDraw = true;
        }

        /// <summary>Setting the model (again) rebuilds the columns and rows from it.</summary>
        public ITreeTableModel Model
        {
            get { return _model; }
            set
            {
                _model = value;
                BeginUpdate();
                Items.Clear();
                Columns.Clear();
                if (_model != null)
                {
                    for (int c = 0; c < _model.ColumnCount; c++) Columns.Add(_model.GetColumnName(c), 100);
                    for (int r = 0; r < _model.ChildCount; r++)
                    {
                        var modelNode = _model.GetChild(r);
                        var values = Enumerable.Range(0, _model.ColumnCount).Select(modelNode.GetValue).ToArray();
                        var item = new ListViewItem(values.Select(v => v?.ToString() ?? string.Empty).ToArray());
                        item.Tag = new TreeTableViewNode(this, item, modelNode, values);
                        Items.Add(item);
                    }
                }
                EndUpdate();
            }
        }

        public IList<TreeTableViewNode> SelectedNodes => SelectedItems.Cast<ListViewItem>().Select(i => (TreeTableViewNode)i.Tag).ToList();

        public ITreeTableNode GetModelNode(TreeTableViewNode node) => node.ModelNode;

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) => e.DrawDefault = true;

        protected override void OnDrawItem(DrawListViewItemEventArgs e) => e.DrawDefault = false;

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            var renderer = _model?.GetColumnRenderer(e.ColumnIndex);
            if (renderer == null || !(e.Item.Tag is TreeTableViewNode node)) e.DrawDefault = true;
            else renderer.DrawCell(node, e.ColumnIndex, e.Graphics);
        }

        public bool DoNotShrinkColumnsAutomatically { get; set; }
        public bool ForceFocusOnClick { get; set; }
        public bool ImmediateEdit { get; set; }
        public int Indent { get; set; }
        public bool KeepColumnWidthsAdjusted { get; set; }
        public bool NoSearchStrings { get; set; }
        public bool OpenEditOnDblClk { get; set; }
        public bool ReadOnly { get; set; }
        public bool ShowLines { get; set; }
        public bool ShowPlusMinus { get; set; }
        public bool ShowRootLines { get; set; }
        public bool ToggleOnDblClk { get; set; }
    }

    /// <summary>One row of the view: the list item that shows it and the model node it shows.</summary>
    public class TreeTableViewNode
    {
        readonly ListViewItem _item;

        internal TreeTableViewNode(TreeTableView view, ListViewItem item, ITreeTableNode modelNode, object[] cellValues)
        {
            View = view;
            _item = item;
            ModelNode = modelNode;
            CellValues = cellValues;
        }

        public TreeTableView View { get; }
        public object[] CellValues { get; }
        /// <summary>The model node this row shows.</summary>
        public ITreeTableNode ModelNode { get; }

        /// <summary>The cell's rectangle in the view: its column's span in its row; the margin is the 2 pixels to the left of the text.</summary>
        public Rectangle GetBounds(int nColumnIndex, CellBoundsPortion portion)
        {
            var rect = _item.SubItems[nColumnIndex].Bounds;
            if (nColumnIndex == 0) rect.Width = View.Columns[0].Width;
            if ((portion & CellBoundsPortion.Margin) == 0)
                rect = new Rectangle(rect.X + 2, rect.Y, Math.Max(0, rect.Width - 2), rect.Height);
            return rect;
        }
    }

    public class LabelTreeTableViewRenderer
    {
        public LabelTreeTableViewRenderer(bool bEditable) { Editable = bEditable; }

        public bool Editable { get; }

        public virtual void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            var rect = node.GetBounds(nColumnIndex, CellBoundsPortion.TextCell | CellBoundsPortion.Margin);
            using (var back = GetBackColorBrush(node, nColumnIndex)) g.FillRectangle(back, rect);
            using (var font = new Font(node.View.Font, GetFontStyle(node, nColumnIndex)))
                TextRenderer.DrawText(g, ConvertToString(node.CellValues[nColumnIndex]), font, rect, node.View.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        protected virtual StringFormat GetStringFormat(TreeTableView view, int nColumnIndex) =>
            new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        protected virtual string ConvertToString(object value) => value?.ToString() ?? string.Empty;
        protected virtual Brush GetBackColorBrush(TreeTableViewNode node, int nColumnIndex) => new SolidBrush(node.View.BackColor);
        protected virtual Brush GetForeColorBrush(TreeTableViewNode node, int nColumnIndex) => new SolidBrush(node.View.ForeColor);
        protected virtual FontStyle GetFontStyle(TreeTableViewNode node, int nColumnIndex) => node.View.Font.Style;
    }
}
