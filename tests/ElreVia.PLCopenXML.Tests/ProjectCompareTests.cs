using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.ProjectCompare;
using Xunit;

public class ProjectCompareTests
{
    class Line : IDiffGenericNode
    {
        readonly string _st;
        public Line(string st) { _st = st; }
        public IList<IDiffGenericNode> ChildNodes { get; } = new List<IDiffGenericNode>();
        public bool EqualsFlat(IDiffGenericNode other) => other is Line l && l._st == _st;
        public string GetString() => _st;
    }

    class Text : IDiffGenericListComparisonChildrenNode
    {
        public Text(string st) { ChildNodes = st.Split('\n').Select(l => (IDiffGenericNode)new Line(l)).ToList(); }
        public IList<IDiffGenericNode> ChildNodes { get; }
        public bool EqualsFlat(IDiffGenericNode other) => true;
        public string GetString() => string.Empty;
    }

    class Provider : IDiffGenericContentProvider, IDiffGenericViewer
    {
        public string Left, Right;
        public IDiffGenericNode GetLeftTree() => new Text(Left);
        public IDiffGenericNode GetRightTree() => new Text(Right);
        public IDiffGenericViewer ParentViewer => this;
        public bool IgnoreWhitespace => false;
        public bool IgnoreComments => false;
    }

    static string Row(GenericDiffViewNode n) => n == null ? null : $"{n.DiffState}:{n.LeftNode?.GetString()}/{n.RightNode?.GetString()}";

    [Fact]
    public void ComparesTwoVersionsOfATextAndStepsThroughTheDifferences()
    {
        var model = new GenericDiffViewModel(new Provider { Left = "init\na\nX\nc", Right = "a\nb\nc\nd" });
        model.UpdateContents();
        Assert.Equal(new[] { 1, 1, 1 }, new[] { model.AdditionsCount, model.DeletionsCount, model.ChangesCount });
        var first = model.RootNodes.First();
        Assert.Equal("Added:init/", Row(first));
        var change = model.GetNextDiff(first);
        Assert.Equal("Opposite:X/b", Row(change));
        var deleted = model.GetNextDiff(change);
        Assert.Equal("Deleted:/d", Row(deleted));
        Assert.Null(model.GetNextDiff(deleted));
        Assert.Same(change, model.GetPreviousDiff(deleted));
        Assert.Same(first, model.GetPreviousDiff(change));
    }
}
