using PELTELOR.ElreVia.Controls.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ProjectCompare
{
  /// <summary>
  /// Tree model that is able to display <see cref="IDiffGenericContentProvider"/>.
  /// </summary>
  internal class GenericDiffViewModel : DefaultTreeTableModel
  {
    private int _nAdditionsCount = 0;
    private int _nDeletionsCount = 0;
    private int _nChangesCount = 0;

    private readonly IDiffGenericContentProvider _contentProvider;
    private bool _bSingleColumn;

    /// <summary>
    /// Creates instances of the class 'GenericDiffViewModel'.
    /// </summary>
    /// <param name="contentProvider"><see cref="IDiffGenericContentProvider"/> that delivers the content for the model.</param>
    internal GenericDiffViewModel(IDiffGenericContentProvider contentProvider)
    {
      Debug.Assert(contentProvider != null, "contentProvider != null");

      _contentProvider = contentProvider;

      // Called here so the model always has at least one column before any content is loaded.
      SynchronizeColumns();
    }

    private void SynchronizeColumns()
    {
      if (ColumnCount == 0)
      {
        // The first column uses no indent; the second column added below uses the indented
        // renderer.
        AddColumn(String.Empty, HorizontalAlignment.Left, GenericDiffViewNodeRenderer.NoIndent, NoopTreeTableViewEditor.Singleton, false);
      }

      // Keeps the column count at one in single-column mode and two otherwise; only runs when the
      // count differs from the wanted one, so repeated calls are harmless.
      if (SingleColumnDisplay && ColumnCount == 2)
      {
        // Remove last column to show only one.
        RemoveColumn(ColumnCount - 1);
      }
      else if (ColumnCount == 1 && !SingleColumnDisplay)
      {
        AddColumn(String.Empty, HorizontalAlignment.Left, GenericDiffViewNodeRenderer.Indent, NoopTreeTableViewEditor.Singleton, false);
      }
    }

    internal bool SingleColumnDisplay
    {
      get
      {
        return _bSingleColumn;
      }
      set
      {
        // Only a real change triggers column synchronisation, so setting the same value again
        // never adds or removes columns.
        if (value != _bSingleColumn)
        {
          _bSingleColumn = value;
          SynchronizeColumns();
        }
      }
    }

    /// <summary>
    /// Updates the  contents of the model from <see cref="IDiffGenericContentProvider"/> specified in the constructor.
    /// </summary>
    internal void UpdateContents()
    {
      // Counters are reset before the rebuild because every Create method only increments them;
      // without this a second update would add to the old totals.
      _nAdditionsCount = 0;
      _nDeletionsCount = 0;
      _nChangesCount = 0;

      // Old roots must go first, since AddNode appends and IndexInParent uses the current child
      // count of the sentinel.
      ClearRootNodes();

      IDiffGenericNode leftModelTree;
      IDiffGenericNode rightModelTree;

      // A provider that can deliver both trees in one call is preferred over two separate calls.
      IDiffGenericContentProviderCombinedTreeCall combinedProvider = _contentProvider as IDiffGenericContentProviderCombinedTreeCall;
      if (combinedProvider != null)
      {
        // Only one method call on the content provider
        KeyValuePair<IDiffGenericNode, IDiffGenericNode> treeRoots = combinedProvider.GetTrees();
        leftModelTree = treeRoots.Key;
        rightModelTree = treeRoots.Value;
      }
      else
      {
        // Separate method calls.
        leftModelTree = _contentProvider.GetLeftTree();
        rightModelTree = _contentProvider.GetRightTree();
      }

      // The diff list is created and the changes are propagated to the tree view.
      CreateDiffTree(null, leftModelTree, rightModelTree, null);

      // Force complete update
      RaiseStructureChanged(new TreeTableModelEventArgs(null, -1, null));
    }

    internal int AdditionsCount
    {
      get { return _nAdditionsCount; }
    }

    internal int DeletionsCount
    {
      get { return _nDeletionsCount; }
    }

    internal int ChangesCount
    {
      get { return _nChangesCount; }
    }

    /// <summary>
    /// Creates the subtrees of the model.
    /// </summary>
    /// <param name="parentNode"> Dummy <see cref="GenericDiffViewNode"/> that is the virtual root of a <see cref="IDiffGenericNode"/> list.</param>
    /// <param name="left"> The <see cref="IDiffGenericNode"/> that belongs to the left column.</param>
    /// <param name="right"> The <see cref="IDiffGenericNode"/> that belongs to the right column.</param>
    /// <param name="overrideState">specifies an optional override state used during marking </param>
    private void CreateDiffTree(GenericDiffViewNode parentNode, IDiffGenericNode left, IDiffGenericNode right, DiffState? overrideState)
    {
      // Both sides must be present; a one-sided branch is built by MarkAndAddSubtree instead,
      // never by this method.
      Debug.Assert(left != null && right != null);

      IList<IDiffGenericNode> l, r;

      l = left.ChildNodes;
      r = right.ChildNodes;

      Debug.Assert(l != null);
      Debug.Assert(r != null);

      // The kind of the left node alone picks the strategy; the right node is assumed to be of the
      // same kind.
      if (left is IDiffGenericNodeWithReplacableChildren)
      {
        // This node contains children that must not be diffed against each other, but always displayed in a fixed list position,
        // since they belong to the same parent node.
        // Example: ElreVia3Object can be. It contains all its children in one list!
        CreateFixedListDiffTree(parentNode, l, r, overrideState);
        return;
      }
      if (left is IDiffGenericListNode || left is IDiffGenericListComparisonChildrenNode)
      {
        // The children are lists of members that are completely different
        // Example: PLCins
        CreateOpposingDiffTree(parentNode, l, r, left is IDiffGenericListNode, left is IDiffGenericListComparisonDisableOpposeChanges, overrideState);
        return;
      }

      // Default strategy: position-by-position pairing with replacement, see CreateSimpleDiffTree.
      CreateSimpleDiffTree(parentNode, l, r, overrideState);
    }

    /// <summary>
    /// Pairs children strictly by position. For left count 3 and right count 1, index 0 is compared
    /// and indexes 1 and 2 become additions.
    /// </summary>
    private void CreateFixedListDiffTree(GenericDiffViewNode parentNode, IList<IDiffGenericNode> leftNodes, IList<IDiffGenericNode> rightNodes, DiffState? overrideState)
    {
      Debug.Assert(leftNodes != null, "leftNodes != null");
      Debug.Assert(rightNodes != null, "rightNodes != null");
      GenericDiffViewNode newNode;

      for (int i = 0; i < Math.Max(leftNodes.Count, rightNodes.Count); i++)
      {
        if (i < leftNodes.Count && i < rightNodes.Count)
        {
          // Can be compared
          if (leftNodes[i].EqualsFlat(rightNodes[i]))
          {
            newNode = new GenericDiffViewNode(this, parentNode, leftNodes[i], rightNodes[i], EffectiveDiffState(DiffState.Equal, overrideState), IndexInParent(parentNode));
            // Equal pairs pass a null override so that differences deeper down are still marked by
            // their own state.
            CreateDiffTree(newNode, leftNodes[i], rightNodes[i], null);
            AddNode(parentNode, newNode);
          }
          else
          {
            newNode = new GenericDiffViewNode(this, parentNode, leftNodes[i], rightNodes[i], EffectiveDiffState(DiffState.Changed, overrideState), IndexInParent(parentNode));
            // A changed pair forces Changed on its whole subtree, so every descendant shows as
            // part of this change.
            CreateDiffTree(newNode, leftNodes[i], rightNodes[i], DiffState.Changed);
            // Only the pair itself is counted here; descendants under the Changed override are
            // counted by the recursive call where they differ.
            _nChangesCount++;

            AddNode(parentNode, newNode);
          }
        }
        else if (i < leftNodes.Count && i >= rightNodes.Count)
        {
          // Only exists on the left side, mark and add whole branch
          newNode = new GenericDiffViewNode(this, parentNode, leftNodes[i], null, EffectiveDiffState(DiffState.Added, overrideState), IndexInParent(parentNode));
          MarkAndAddSubtree(newNode, leftNodes[i], DiffState.Added, overrideState);
          AddNode(parentNode, newNode);
          _nAdditionsCount++;
        }
        else if (i >= leftNodes.Count && i < rightNodes.Count)
        {
          // Only exists on the right side, mark and add whole branch.
          newNode = new GenericDiffViewNode(this, parentNode, null, rightNodes[i], EffectiveDiffState(DiffState.Deleted, overrideState), IndexInParent(parentNode));
          MarkAndAddSubtree(newNode, rightNodes[i], DiffState.Deleted, overrideState);
          AddNode(parentNode, newNode);
          _nDeletionsCount++;
        }
        else
        {
          // Unreachable while i stays below the larger of the two counts.
          Debug.Fail("Unexpected");
        }
      }
    }


    /// <summary>
    /// Comparer that compares <see cref="IDiffGenericNode"/>. Works around the problem that <see cref="DiffEngine" /> is unable to ignore 
    /// the DiffState <see cref="DiffState.Opposite" />.
    /// </summary>
    private class OpposingNodeComparer : IDiffComparer
    {
      /// <summary>
      /// Two nulls are equal; if only the left item is null this throws, so the engine is expected
      /// never to pass that case.
      /// </summary>
      public bool Equals(object leftItem, object rightItem, bool bIgnoreWhitespace, bool bIgnoreComments, bool bIgnoreProperties)
      {
        IDiffGenericNode leftNode = leftItem as IDiffGenericNode;
        IDiffGenericNode rightNode = rightItem as IDiffGenericNode;

        if (leftNode == null && rightNode == null)
        {
          return true;
        }

        // EqualsFlat compares the node itself, not its children, so nodes with differing children
        // still pair up and are diffed below.
        return leftNode.EqualsFlat(rightNode);
      }

      public int GetHashCode(object item, bool bIgnoreWhitespace, bool bIgnoreComments, bool bIgnoreProperties)
      {
        IDiffGenericNode node = item as IDiffGenericNode;
        if (node == null)
        {
          return 0;
        }
        // Hash is taken from the display string; nodes that are EqualsFlat must therefore give the
        // same GetString result.
        return node.GetString().GetHashCode();
      }

      internal static readonly OpposingNodeComparer Singleton = new OpposingNodeComparer();
    }

    /// <summary>
    /// Creates subtree using <see cref="IDiffGenericNode"/> and <see cref="DiffEngine" />.
    /// </summary>
    /// <param name="parentNode"> Dummy <see cref="GenericDiffViewNode"/> that is the virtual root of a <see cref="IDiffGenericNode"/> list.</param>
    /// <param name="leftNodes"> List of <see cref="IDiffGenericNode"/> that belongs to the left column.</param>
    /// <param name="rightNodes"> List of <see cref="IDiffGenericNode"/> that belongs to the right column.</param>
    /// <param name="isListComparison">If this is set to true, the comparison is a list comparison.</param>
    /// <param name="disableOpposeChanges">Specifies if opposite changes are to be recognized at all.</param>
    /// <param name="overrideState">specifies an optional override state used during marking </param>
    private void CreateOpposingDiffTree(GenericDiffViewNode parentNode, IList<IDiffGenericNode> leftNodes, IList<IDiffGenericNode> rightNodes, bool isListComparison, bool disableOpposeChanges, DiffState? overrideState)
    {
      Debug.Assert(leftNodes != null, "leftNodes != null");
      Debug.Assert(rightNodes != null, "rightNodes != null");

      DiffEngine diffEngine = new DiffEngine();

      // The last argument lets the engine report Opposite pairs unless the node kind disables it;
      // properties are never ignored.
      IDiffItem[] diffList = diffEngine.Compare(this.SafeCastToNonGenericList(leftNodes),
                                                this.SafeCastToNonGenericList(rightNodes),
                                                OpposingNodeComparer.Singleton, _contentProvider.ParentViewer.IgnoreWhitespace,
                                                _contentProvider.ParentViewer.IgnoreComments,
                                                false,
                                                !disableOpposeChanges);

      GenericDiffViewNode newNode;
      int nIndex = 0;

      // nIndex counts diff rows, not source positions, so added and deleted rows each take an
      // index of their own.
      foreach (IDiffItem diffItem in diffList)
      {
        // Numbering for IDiffGenericListMemberNode
        if (isListComparison)
        {
          Debug.Assert(diffItem.LeftItem == null || (diffItem.LeftItem as IDiffGenericListMemberNode) != null, "diffItem.LeftItem == null || diffItem.LeftItem is IDiffGenericListMemberNode");
          Debug.Assert(diffItem.RightItem == null || (diffItem.RightItem as IDiffGenericListMemberNode) != null, "diffItem.RightItem == null || diffItem.RightItem is IDiffGenericListMemberNode");

          IDiffGenericListMemberNode leftNode = (IDiffGenericListMemberNode)diffItem.LeftItem;
          IDiffGenericListMemberNode rightNode = (IDiffGenericListMemberNode)diffItem.RightItem;

          if (leftNode != null)
          {
            // Both members of a pair get the same VirtualIndex so that they line up on one row.
            leftNode.VirtualIndex = nIndex;
          }
          if (rightNode != null)
          {
            rightNode.VirtualIndex = nIndex;
          }
        }
        nIndex++;

        // Only now create the actual diff node
        IDiffGenericNode leftItem = (IDiffGenericNode)diffItem.LeftItem;
        IDiffGenericNode rightItem = (IDiffGenericNode)diffItem.RightItem;

        DiffState diffState = diffItem.DiffState;

        // An Opposite item with only one side is really a plain addition or deletion; two-sided
        // Opposite items stay a change.
        if (diffState == DiffState.Opposite)
        {
          if (leftItem == null && rightItem != null)
          {
            diffState = DiffState.Deleted;
          }
          else if (leftItem != null && rightItem == null)
          {
            diffState = DiffState.Added;
          }
        }

        switch (diffState)
        {
          case DiffState.Equal:
          case DiffState.Opposite:
            // Rows are equal or make up a diff item (if they are not equal, there are two rows with opposite changes, i.e. an addition and a deletion with 
            // the same DiffPath)
            newNode = new GenericDiffViewNode(this, parentNode, leftItem, rightItem, EffectiveDiffState(diffState, overrideState), IndexInParent(parentNode));
            // The override is handed down unchanged, so an outer Changed marking still reaches
            // these children.
            CreateDiffTree(newNode, leftItem, rightItem, overrideState);
            AddNode(parentNode, newNode);

            if (diffState == DiffState.Opposite)
            {
              _nChangesCount++;
            }
            break;
          case DiffState.Added:
            // Exists only on the left side.
            newNode = new GenericDiffViewNode(this, parentNode, leftItem, rightItem, EffectiveDiffState(diffState, overrideState), IndexInParent(parentNode));
            MarkAndAddSubtree(newNode, leftItem, DiffState.Added, overrideState);
            AddNode(parentNode, newNode);
            _nAdditionsCount++;
            break;
          case DiffState.Deleted:
            // Exists only on the right side.
            newNode = new GenericDiffViewNode(this, parentNode, leftItem, rightItem, EffectiveDiffState(diffState, overrideState), IndexInParent(parentNode));
            MarkAndAddSubtree(newNode, rightItem, DiffState.Deleted, overrideState);
            AddNode(parentNode, newNode);
            _nDeletionsCount++;
            break;
          default:
            Debug.Fail("Unexpected DiffState: " + diffState.ToString());
            break;
        }
      }
    }

    /// <summary>
    /// Applies the <paramref name="overrideDiffState"/> to <paramref name="diffState"/>, unless it is <c>null</c>.
    /// </summary>
    /// <param name="diffState"></param>
    /// <param name="overrideDiffState"></param>
    /// <returns></returns>
    private static DiffState EffectiveDiffState(DiffState diffState, DiffState? overrideDiffState)
    {
      // Any override, Equal included, wins over the computed state.
      if (overrideDiffState.HasValue)
      {
        return overrideDiffState.Value;
      }
      return diffState;
    }

    /// <summary>
    /// Casts <paramref name="list"/> to <see cref="IList"/> either by means of a simple cast (if it is an <see cref="IList"/> already)
    /// or by creating a new list from its contents.
    /// </summary>
    /// <typeparam name="T">List contents type.</typeparam>
    /// <param name="list">List to cast.</param>
    /// <returns>Cast or new list.</returns>
    private IList SafeCastToNonGenericList<T>(IList<T> list)
    {
      Debug.Assert(list != null, "list != null");

      IList result = list as IList;
      if (result != null)
      {
        return result;
      }

      result = new ArrayList(list.Count);
      foreach (T item in list)
      {
        result.Add(item);
      }

      return result;
    }

    /// <summary>
    /// Generates subtree through replacement nodes.
    /// </summary>
    /// <param name="parentNode"> Dummy <see cref="GenericDiffViewNode"/> that is the virtual root of a <see cref="IDiffGenericNode"/> list.</param>
    /// <param name="leftNodes"> List of <see cref="IDiffGenericNode"/> that belongs to the left column.</param>
    /// <param name="rightNodes"> List of <see cref="IDiffGenericNode"/> that belongs to the right column.</param>
    /// <param name="overrideState">specifies an optional override state used during marking </param>
    private void CreateSimpleDiffTree(GenericDiffViewNode parentNode, IList<IDiffGenericNode> leftNodes, IList<IDiffGenericNode> rightNodes, DiffState? overrideState)
    {
      Debug.Assert(leftNodes != null, "leftNodes != null");
      Debug.Assert(rightNodes != null, "rightNodes != null");
      // Used for nodes, which need to be replaced.
      // First compare all nodes elementwise left against right and then the remaining ones.
      GenericDiffViewNode newNode;

      for (int i = 0; i < Math.Min(leftNodes.Count, rightNodes.Count); i++)
      {
        if (leftNodes[i].EqualsFlat(rightNodes[i]))
        {
          // Very simple case - they're equal
          if (!(leftNodes[i] is IDiffGenericNodeShowOnlyIfDifferent))
          {
            newNode = new GenericDiffViewNode(this, parentNode, leftNodes[i], rightNodes[i], EffectiveDiffState(DiffState.Equal, overrideState), IndexInParent(parentNode));
            CreateDiffTree(newNode, leftNodes[i], rightNodes[i], overrideState);
            AddNode(parentNode, newNode);
          }
        }
        else if (leftNodes[i].ChildNodes.Count == 0 && rightNodes[i].ChildNodes.Count == 0 ||
                 (leftNodes[i] is IDiffGenericNodeOpposeDespiteChanges && rightNodes[i] is IDiffGenericNodeOpposeDespiteChanges))
        {
          // The nodes are shown opposite each other
          newNode = new GenericDiffViewNode(this, parentNode, leftNodes[i], rightNodes[i], EffectiveDiffState(DiffState.Opposite, overrideState), IndexInParent(parentNode));
          // The node is added before its children are built; the child index uses the parent's own
          // child count, so order stays consistent.
          AddNode(parentNode, newNode);

          // This node may have children that still need to be compared (even if the node itself is considered as changed)
          if (leftNodes[i].ChildNodes.Count > 0 || rightNodes[i].ChildNodes.Count > 0)
          {
            CreateDiffTree(newNode, leftNodes[i], rightNodes[i], overrideState);
          }

          _nChangesCount++;
        }
        else
        {
          // Left and right are different, make sure the node is replaced instead of compared.
          newNode = new GenericDiffViewNode(this, parentNode, leftNodes[i], null, EffectiveDiffState(DiffState.Added, overrideState), IndexInParent(parentNode));
          MarkAndAddSubtree(newNode, leftNodes[i], DiffState.Added, overrideState);
          AddNode(parentNode, newNode);

          newNode = new GenericDiffViewNode(this, parentNode, null, rightNodes[i], EffectiveDiffState(DiffState.Deleted, overrideState), IndexInParent(parentNode));
          MarkAndAddSubtree(newNode, rightNodes[i], DiffState.Deleted, overrideState);
          AddNode(parentNode, newNode);

          _nAdditionsCount++;
          _nDeletionsCount++;
        }
      }

      // All remaining nodes in the left array are considered as added and all remaining nodes in the right array
      // will be considered as deleted, as there is no match on the opposing side.
      for (int i = Math.Min(leftNodes.Count, rightNodes.Count); i < leftNodes.Count; i++)
      {
        newNode = new GenericDiffViewNode(this, parentNode, leftNodes[i], null, EffectiveDiffState(DiffState.Added, overrideState), IndexInParent(parentNode));
        MarkAndAddSubtree(newNode, leftNodes[i], DiffState.Added, overrideState);
        _nAdditionsCount++;
        AddNode(parentNode, newNode);
      }

      for (int i = Math.Min(leftNodes.Count, rightNodes.Count); i < rightNodes.Count; i++)
      {
        newNode = new GenericDiffViewNode(this, parentNode, null, rightNodes[i], EffectiveDiffState(DiffState.Deleted, overrideState), IndexInParent(parentNode));
        MarkAndAddSubtree(newNode, rightNodes[i], DiffState.Deleted, overrideState);
        _nDeletionsCount++;
        AddNode(parentNode, newNode);
      }
    }

    private int IndexInParent(GenericDiffViewNode optParentNode)
    {
      if (optParentNode == null)
      {
        // Root nodes take their index from the sentinel, which holds the current roots; the index
        // equals the position the next AddNode will use.
        return Sentinel.ChildCount;
      }

      return optParentNode.ChildCount;
    }

    /// <summary>
    /// Adds subtree to root or as child of parentNode.
    /// </summary>
    private void AddNode(GenericDiffViewNode optParentNode, GenericDiffViewNode node)
    {
      Debug.Assert(node != null, "node != null");

      if (optParentNode == null)
      {
        AddRootNode(node);
      }
      else
      {
        optParentNode.AddChildNode(node);
      }
    }

    /// <summary>
    /// Marks all <paramref name="node"/>s children and their children, as added or deleted, depending on the <paramref name="diffState"/> and adds all children recursively.
    /// </summary>
    private void MarkAndAddSubtree(GenericDiffViewNode parentNode, IDiffGenericNode node, DiffState diffState, DiffState? overrideState)
    {
      // Every descendant is counted individually, so a removed branch of 4 nodes adds 4 to the
      // counter besides the branch root counted by the caller.
      foreach (IDiffGenericNode childNode in node.ChildNodes)
      {
        GenericDiffViewNode newNode = new GenericDiffViewNode(this, parentNode,
                                                              Common.IsAdded(diffState) ? childNode : null,
                                                              Common.IsDeleted(diffState) ? childNode : null,
                                                              EffectiveDiffState(diffState, overrideState),
                                                              parentNode != null ? parentNode.ChildCount : Sentinel.ChildCount);
        MarkAndAddSubtree(newNode, childNode, diffState, overrideState);
        if (parentNode == null)
        {
          AddRootNode(newNode);
        }
        else
        {
          parentNode.AddChildNode(newNode);
        }

        if (Common.IsAdded(diffState))
        {
          _nAdditionsCount++;
        }
        if (Common.IsDeleted(diffState))
        {
          _nDeletionsCount++;
        }
        // Counted when the state has content differences; the node is still counted as an addition
        // or deletion as well.
        if (Common.IsContentDifferent(diffState))
        {
          _nChangesCount++;
        }
      }
    }

    internal GenericDiffViewNode GetNode(IDiffGenericNode node)
    {
      return GetNode(Sentinel, node);
    }

    /// <summary>
    /// Depth-first search by reference; returns the first row holding the node on either side, or
    /// null.
    /// </summary>
    private GenericDiffViewNode GetNode(ITreeTableNode root, IDiffGenericNode node)
    {
      Debug.Assert(root != null, "root != null");
      Debug.Assert(node != null, "node != null");

      for (int i = 0; i < root.ChildCount; i++)
      {
        GenericDiffViewNode viewNode = (GenericDiffViewNode)root.GetChild(i);
        if (viewNode.LeftNode == node || viewNode.RightNode == node)
        {
          return viewNode;
        }
        viewNode = GetNode(viewNode, node);
        if (viewNode != null)
        {
          return viewNode;
        }
      }

      return null;
    }

    public IEnumerable<IDiffGenericNodePair> FindNodes(string stAttribute)
    {
      List<IDiffGenericNodePair> result = new List<IDiffGenericNodePair>();
      FindNodes(Sentinel, stAttribute, ref result);
      return result.ToArray();
    }

    /// <summary>
    /// Collects matches in depth-first pre-order; a row matches if either side has the attribute.
    /// </summary>
    private void FindNodes(ITreeTableNode root, string stAttribute, ref List<IDiffGenericNodePair> resultNodes)
    {
      for (int i = 0; i < root.ChildCount; i++)
      {
        GenericDiffViewNode viewNode = (GenericDiffViewNode)root.GetChild(i);
        IDiffGenericNodeWithAttribute leftAttrNode = viewNode.LeftNode as IDiffGenericNodeWithAttribute;
        IDiffGenericNodeWithAttribute rightAttrNode = viewNode.RightNode as IDiffGenericNodeWithAttribute;
        if (leftAttrNode != null && leftAttrNode.HasAttribute(stAttribute) ||
            rightAttrNode != null && rightAttrNode.HasAttribute(stAttribute))
        {
          resultNodes.Add(new DiffGenericNodePair(viewNode));
        }

        FindNodes(viewNode, stAttribute, ref  resultNodes);
      }
    }

    /// <summary>
    /// Performs depth-first search in the model for nodes that are actually diffed (not equal) and returns the one right
    /// after <paramref name="currentNode"/>.
    /// </summary>
    /// <param name="currentNode">Node to start searching from.</param>
    /// <returns>Next diff node or <c>null</c> if there is no more diff node.</returns>
    internal GenericDiffViewNode GetNextDiff(GenericDiffViewNode currentNode)
    {
      // The start node itself is never returned, even when it is a difference.
      if (currentNode == null)
      {
        throw new ArgumentNullException("currentNode");
      }

      // Just run GetNextNode until we hit a diffed node.
      do
      {
        currentNode = GetNextNode(currentNode);
      }
      while (currentNode != null && Common.IsEqual(currentNode.DiffState));

      return currentNode;
    }


    /// <summary>
    /// Pre-order successor: first child, else next sibling, else next sibling of the nearest
    /// ancestor that has one.
    /// </summary>
    private GenericDiffViewNode GetNextNode(GenericDiffViewNode currentNode)
    {
      Debug.Assert(currentNode != null);

      if (currentNode.ChildCount > 0)
      {
        return (GenericDiffViewNode)currentNode.GetChild(0);
      }

      GenericDiffViewNode nextSiblingNode = GetNextSiblingNode(currentNode);
      if (nextSiblingNode != null)
      {
        return nextSiblingNode;
      }

      while (currentNode.Parent != null)
      {
        // Get the next sibling of the parent, then move to the parent
        nextSiblingNode = GetNextSiblingNode((GenericDiffViewNode)currentNode.Parent);
        if (nextSiblingNode != null)
        {
          return nextSiblingNode;
        }

        currentNode = (GenericDiffViewNode)currentNode.Parent;
      }

      return null;
    }

    private GenericDiffViewNode GetNextSiblingNode(GenericDiffViewNode currentNode)
    {
      Debug.Assert(currentNode != null);

      // Relies on IndexInParent matching the real position, which AddChildNode and SwapChildren
      // keep up to date.
      int nNextIndex = currentNode.IndexInParent + 1;

      // Root nodes have no parent row, so their siblings are read from the sentinel.
      if (currentNode.Parent == null)
      {
        if (nNextIndex < this.Sentinel.ChildCount)
        {
          return (GenericDiffViewNode)this.Sentinel.GetChild(nNextIndex);
        }

        return null;
      }

      if (nNextIndex < currentNode.Parent.ChildCount)
      {
        return (GenericDiffViewNode)currentNode.Parent.GetChild(nNextIndex);
      }

      return null;
    }

    /// <summary>
    /// Performs depth-first search in the model for nodes that are actually diffed (not equal) and returns the one right
    /// before <paramref name="currentNode"/>.
    /// </summary>
    /// <param name="currentNode">Node to start searching from.</param>
    /// <returns>Previous diff node or <c>null</c> if there is no more diff node.</returns>
    internal GenericDiffViewNode GetPreviousDiff(GenericDiffViewNode currentNode)
    {
      if (currentNode == null)
      {
        throw new ArgumentNullException("currentNode");
      }

      // Just run GetPreviousNode until we hit a diffed node.
      do
      {
        currentNode = GetPreviousNode(currentNode);
      }
      while (currentNode != null && Common.IsEqual(currentNode.DiffState));

      return currentNode;
    }

    /// <summary>
    /// Pre-order predecessor: the deepest last descendant of the previous sibling, else the sibling
    /// itself, else the parent; null before the first root.
    /// </summary>
    internal GenericDiffViewNode GetPreviousNode(GenericDiffViewNode currentNode)
    {
      Debug.Assert(currentNode != null);

      GenericDiffViewNode previousSiblingNode = GetPreviousSiblingNode(currentNode);

      if (previousSiblingNode != null && previousSiblingNode.ChildCount > 0)
      {
        currentNode = (GenericDiffViewNode)previousSiblingNode.GetChild(previousSiblingNode.ChildCount - 1);
        while (currentNode.ChildCount > 0)
        {
          currentNode = (GenericDiffViewNode)currentNode.GetChild(currentNode.ChildCount - 1);
        }
        return currentNode;
      }

      if (previousSiblingNode != null)
      {
        return previousSiblingNode;
      }

      return (GenericDiffViewNode)currentNode.Parent;
    }

    internal IEnumerable<GenericDiffViewNode> RootNodes
    {
      get
      {
        for (int i = 0; i < Sentinel.ChildCount; i++)
        {
          yield return (GenericDiffViewNode)Sentinel.GetChild(i);
        }
      }
    }

    private GenericDiffViewNode GetPreviousSiblingNode(GenericDiffViewNode currentNode)
    {
      Debug.Assert(currentNode != null);

      int nPrevIndex = currentNode.IndexInParent - 1;

      if (currentNode.Parent == null)
      {
        if (nPrevIndex >= 0)
        {
          return (GenericDiffViewNode)this.Sentinel.GetChild(nPrevIndex);
        }

        return null;
      }

      if (nPrevIndex >= 0)
      {
        return (GenericDiffViewNode)currentNode.Parent.GetChild(nPrevIndex);
      }

      return null;
    }

    /// <summary>
    /// Returns <c>true</c> if all nodes that need to be accepted, are accpted.
    /// </summary>
    /// <returns></returns>
    internal bool IsEverythingAccepted()
    {
      // Roots with no pending difference in any descendant do not block the result; an empty tree
      // counts as everything accepted.
      foreach (GenericDiffViewNode viewNode in this.RootNodes)
      {
        if (!viewNode.IsEverythingAccepted())
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Sums accepted rows whose state shares a flag with the given state over the whole tree.
    /// </summary>
    internal int GetAcceptedCount(DiffState state)
    {
      int count = 0;
      foreach (GenericDiffViewNode viewNode in this.RootNodes)
      {
        count += viewNode.GetAcceptedDiffStateCount(state);
      }
      return count;
    }
  }
}
