using System.Collections.Generic;

namespace PELTELOR.ElreVia.ProjectCompare
{
  /// <summary>
  /// One node of a content tree shown by the generic diff view.
  /// </summary>
  public interface IDiffGenericNode
  {
    IList<IDiffGenericNode> ChildNodes { get; }

    /// <summary>Compares the node itself, not its children.</summary>
    bool EqualsFlat(IDiffGenericNode other);

    string GetString();
  }

  /// <summary>Children are paired by their fixed position.</summary>
  public interface IDiffGenericNodeWithReplacableChildren : IDiffGenericNode { }

  /// <summary>Children are list members, diffed with <see cref="DiffEngine"/> and numbered.</summary>
  public interface IDiffGenericListNode : IDiffGenericNode { }

  /// <summary>Children are diffed with <see cref="DiffEngine"/>.</summary>
  public interface IDiffGenericListComparisonChildrenNode : IDiffGenericNode { }

  public interface IDiffGenericListComparisonDisableOpposeChanges : IDiffGenericNode { }

  public interface IDiffGenericListMemberNode : IDiffGenericNode
  {
    int VirtualIndex { get; set; }
  }

  public interface IDiffGenericNodeShowOnlyIfDifferent : IDiffGenericNode { }

  public interface IDiffGenericNodeOpposeDespiteChanges : IDiffGenericNode { }

  public interface IDiffGenericNodeWithAttribute : IDiffGenericNode
  {
    bool HasAttribute(string stAttribute);
  }

  /// <summary>The view that shows a diff, with its comparison settings.</summary>
  public interface IDiffGenericViewer
  {
    bool IgnoreWhitespace { get; }
    bool IgnoreComments { get; }
  }

  /// <summary>Delivers the left (new) and right (old) trees of a diff.</summary>
  public interface IDiffGenericContentProvider
  {
    IDiffGenericNode GetLeftTree();
    IDiffGenericNode GetRightTree();
    IDiffGenericViewer ParentViewer { get; }
  }

  public interface IDiffGenericContentProviderCombinedTreeCall : IDiffGenericContentProvider
  {
    KeyValuePair<IDiffGenericNode, IDiffGenericNode> GetTrees();
  }

  public interface IDiffGenericNodePair
  {
    IDiffGenericNode LeftNode { get; }
    IDiffGenericNode RightNode { get; }
  }

  internal class DiffGenericNodePair : IDiffGenericNodePair
  {
    internal DiffGenericNodePair(GenericDiffViewNode viewNode)
    {
      LeftNode = viewNode.LeftNode;
      RightNode = viewNode.RightNode;
    }

    public IDiffGenericNode LeftNode { get; }
    public IDiffGenericNode RightNode { get; }
  }
}
