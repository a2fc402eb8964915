// Stand-in for the IDE host framework: the tree table view's model. This host shows a model as a flat
// details list: one column per model column, one row per child node, drawn by the column's renderer.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public interface ITreeTableModel
    {
        int ColumnCount { get; }
        string GetColumnName(int nColumnIndex);
        int ChildCount { get; }
        ITreeTableNode GetChild(int nIndex);
        /// <summary>The renderer of that column; null draws the value as plain text.</summary>
        LabelTreeTableViewRenderer GetColumnRenderer(int nColumnIndex);
    }

    public partial class TreeTableViewNode
    {
        internal ListViewItem Item { get; set; }

        Rectangle ItemBounds(int nColumnIndex, CellBoundsPortion portion)
        {
            var rect = Item.SubItems[nColumnIndex].Bounds;
            if (nColumnIndex == 0) rect.Width = View.Columns[0].Width;
            if ((portion & CellBoundsPortion.Margin) == 0) rect = new Rectangle(rect.X + 2, rect.Y, System.Math.Max(0, rect.Width - 2), rect.Height);
            return rect;
        }
    }

    public partial class TreeTableView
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
                Nodes.Clear();
                Columns.Clear();
                if (_model != null)
                {
                    for (int c = 0; c < _model.ColumnCount; c++) Columns.Add(_model.GetColumnName(c), 100);
                    for (int r = 0; r < _model.ChildCount; r++)
                    {
                        var modelNode = _model.GetChild(r);
                        var values = Enumerable.Range(0, _model.ColumnCount).Select(modelNode.GetValue).ToArray();
                        var item = new ListViewItem(values.Select(v => v?.ToString() ?? string.Empty).ToArray());
                        item.Tag = new TreeTableViewNode(this, values) { Item = item, ModelNode = modelNode };
                        Items.Add(item);
                    }
                }
                EndUpdate();
            }
        }

        public IList<TreeTableViewNode> SelectedNodes => SelectedItems.Cast<ListViewItem>().Select(i => (TreeTableViewNode)i.Tag).ToList();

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
}
