// Stand-in for the IDE host framework: the tree table view (rows of nodes, one cell per column) and the
// label renderer that draws a cell's value as text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    [Flags]
    public enum CellBoundsPortion { TextCell = 1, Margin = 2, EntireCell = TextCell | Margin }

    public partial class TreeTableView : ListView
    {
        public List<int> ColumnWidths { get; } = new List<int>();
        public List<TreeTableViewNode> Nodes { get; } = new List<TreeTableViewNode>();
        internal int RowHeight => Font.Height + 4;
        public ITreeTableNode GetModelNode(TreeTableViewNode node) => node.ModelNode;
    }

    public partial class TreeTableViewNode
    {
        public TreeTableViewNode(TreeTableView view, params object[] cellValues)
        {
            View = view;
            CellValues = cellValues;
            view.Nodes.Add(this);
        }

        public TreeTableView View { get; }
        public object[] CellValues { get; }
        /// <summary>The model node this row shows, if any.</summary>
        public ITreeTableNode ModelNode { get; set; }

        /// <summary>The cell's rectangle in the view: its column's span in its row; the margin is the 2 pixels to the left of the text.</summary>
        public Rectangle GetBounds(int nColumnIndex, CellBoundsPortion portion)
        {
            if (Item != null)
                return ItemBounds(nColumnIndex, portion);
            int x = View.ColumnWidths.Take(nColumnIndex).Sum(), w = nColumnIndex < View.ColumnWidths.Count ? View.ColumnWidths[nColumnIndex] : 0;
            var rect = new Rectangle(x, View.Nodes.IndexOf(this) * View.RowHeight, w, View.RowHeight);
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
