// Stand-in for the IDE host framework: the tree table view's model. This host shows a model as a
// details list: one column per model column, one row per node of the tree, drawn by the column's renderer.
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
}
