// Stand-in for the IDE host framework: the tree table view (a details list, one row per model node, one cell
// per column; every node is shown expanded, a child's row below its parent's, its first cell indented one
// level further) and the label renderer that draws a cell's value as text.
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
                    for (int r = 0; r < _model.ChildCount; r++) AddRows(_model.GetChild(r), 0);
                }
                EndUpdate();
                AdjustColumnWidths();
            }
        }

        /// <summary>The node's row (its level in the item's IndentCount), then its children's rows one level deeper.</summary>
        void AddRows(ITreeTableNode modelNode, int nLevel)
        {
            var values = Enumerable.Range(0, _model.ColumnCount).Select(modelNode.GetValue).ToArray();
            var item = new ListViewItem(values.Select(v => v?.ToString() ?? string.Empty).ToArray()) { IndentCount = nLevel };
            item.Tag = new TreeTableViewNode(this, item, modelNode, values);
            Items.Add(item);
            for (int c = 0; c < modelNode.ChildCount; c++) AddRows(modelNode.GetChild(c), nLevel + 1);
        }

        public IList<TreeTableViewNode> SelectedNodes => SelectedItems.Cast<ListViewItem>().Select(i => (TreeTableViewNode)i.Tag).ToList();

        public ITreeTableNode GetModelNode(TreeTableViewNode node) => node.ModelNode;

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) => e.DrawDefault = true;

        protected override void OnDrawItem(DrawListViewItemEventArgs e) => e.DrawDefault = false;

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            var renderer = _model?.GetColumnRenderer(e.ColumnIndex);
            if (renderer == null || !(e.Item.Tag is TreeTableViewNode node)) e.DrawDefault = true;
            else
            {
                renderer.DrawCell(node, e.ColumnIndex, e.Graphics);
                // The renderer paints the whole cell: a selected row gets a frame over it.
                if (e.Item.Selected && (Focused || !HideSelection))
                    using (var pen = new Pen(SystemColors.Highlight, 2)) e.Graphics.DrawRectangle(pen, Rectangle.Inflate(e.Bounds, -1, -1));
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            AdjustColumnWidths();
        }

        /// <summary>With KeepColumnWidthsAdjusted the columns share the view's width.</summary>
        void AdjustColumnWidths()
        {
            if (KeepColumnWidthsAdjusted)
                foreach (ColumnHeader column in Columns) column.Width = Math.Max(20, (ClientSize.Width - 4) / Columns.Count);
        }

        public bool DoNotShrinkColumnsAutomatically { get; set; }
        public bool ForceFocusOnClick { get; set; }
        public bool ImmediateEdit { get; set; }
        /// <summary>The pixels a child row's first cell is indented by, per level.</summary>
        public int Indent { get; set; } = 16;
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

        /// <summary>The cell's rectangle in the view: its column's span in its row, the first column's after the row's
        /// indent; the margin is the 2 pixels to the left of the text.</summary>
        public Rectangle GetBounds(int nColumnIndex, CellBoundsPortion portion)
        {
            var rect = _item.SubItems[nColumnIndex].Bounds;
            if (nColumnIndex == 0)
            {
                int nIndent = Math.Min(_item.IndentCount * View.Indent, View.Columns[0].Width);
                rect = new Rectangle(rect.X + nIndent, rect.Y, View.Columns[0].Width - nIndent, rect.Height);
            }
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
