// Stand-in for the IDE host framework: the tree table's model nodes and the icon-and-label cell.
using System.Drawing;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public interface ITreeTableNode
    {
        int ChildCount { get; }
        bool HasChildren { get; }
        ITreeTableNode Parent { get; }
        ITreeTableNode GetChild(int nIndex);
        int GetIndex(ITreeTableNode node);
        object GetValue(int nColumnIndex);
        bool IsEditable(int nColumnIndex);
        void SetValue(int nColumnIndex, object value);
        void SwapChildren(int nIndex1, int nIndex2);
    }

    public interface ITreeTableNode2 : ITreeTableNode
    {
        string GetToolTipText(int nColumnIndex);
    }

    public class IconLabelTreeTableViewCellData
    {
        public IconLabelTreeTableViewCellData(Image image, object label) { Image = image; Label = label; }
        public Image Image { get; }
        public object Label { get; }
        public override string ToString() => Label?.ToString() ?? string.Empty;
    }

    /// <summary>Draws a cell's IconLabelTreeTableViewCellData as its label text.</summary>
    public class IconLabelTreeTableViewRenderer : LabelTreeTableViewRenderer
    {
        public IconLabelTreeTableViewRenderer(bool bEditable) : base(bEditable) { }
    }
}
