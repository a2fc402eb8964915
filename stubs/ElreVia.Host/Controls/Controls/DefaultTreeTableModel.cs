// Stand-in for the IDE host framework: the default tree table model (columns with renderer and editor,
// root nodes under a sentinel node, change events) and the editor that edits nothing.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public interface ITreeTableViewEditor { }

    public class NoopTreeTableViewEditor : ITreeTableViewEditor
    {
        public static readonly NoopTreeTableViewEditor Singleton = new NoopTreeTableViewEditor();
    }

    public class TreeTableModelEventArgs : EventArgs
    {
        public TreeTableModelEventArgs(ITreeTableNode parentNode, int nIndex, ITreeTableNode node) { ParentNode = parentNode; Index = nIndex; Node = node; }
        public ITreeTableNode ParentNode { get; }
        public int Index { get; }
        public ITreeTableNode Node { get; }
    }

    public class DefaultTreeTableModel : ITreeTableModel
    {
        class Column { internal string Name; internal HorizontalAlignment Alignment; internal LabelTreeTableViewRenderer Renderer; internal ITreeTableViewEditor Editor; internal bool Resizable; }

        class SentinelNode : ITreeTableNode
        {
            internal readonly List<ITreeTableNode> Nodes = new List<ITreeTableNode>();
            public int ChildCount => Nodes.Count;
            public bool HasChildren => Nodes.Count > 0;
            public ITreeTableNode Parent => null;
            public ITreeTableNode GetChild(int nIndex) => Nodes[nIndex];
            public int GetIndex(ITreeTableNode node) => Nodes.IndexOf(node);
            public object GetValue(int nColumnIndex) => null;
            public bool IsEditable(int nColumnIndex) => false;
            public void SetValue(int nColumnIndex, object value) => throw new InvalidOperationException();
            public void SwapChildren(int nIndex1, int nIndex2) { var n = Nodes[nIndex1]; Nodes[nIndex1] = Nodes[nIndex2]; Nodes[nIndex2] = n; }
        }

        readonly List<Column> _columns = new List<Column>();
        readonly SentinelNode _sentinel = new SentinelNode();

        public event EventHandler<TreeTableModelEventArgs> Changed;
        public event EventHandler<TreeTableModelEventArgs> StructureChanged;

        public ITreeTableNode Sentinel => _sentinel;
        public int ColumnCount => _columns.Count;
        public int ChildCount => _sentinel.ChildCount;
        public ITreeTableNode GetChild(int nIndex) => _sentinel.GetChild(nIndex);
        public string GetColumnName(int nColumnIndex) => _columns[nColumnIndex].Name;
        public LabelTreeTableViewRenderer GetColumnRenderer(int nColumnIndex) => _columns[nColumnIndex].Renderer;

        public void AddColumn(string stName, HorizontalAlignment alignment, LabelTreeTableViewRenderer renderer, ITreeTableViewEditor editor, bool bResizable) =>
            _columns.Add(new Column { Name = stName, Alignment = alignment, Renderer = renderer, Editor = editor, Resizable = bResizable });

        public void RemoveColumn(int nColumnIndex) => _columns.RemoveAt(nColumnIndex);

        public void AddRootNode(ITreeTableNode node) => _sentinel.Nodes.Add(node);

        public void ClearRootNodes() => _sentinel.Nodes.Clear();

        public void RaiseChanged(TreeTableModelEventArgs e) => Changed?.Invoke(this, e);

        public void RaiseStructureChanged(TreeTableModelEventArgs e) => StructureChanged?.Invoke(this, e);
    }
}
