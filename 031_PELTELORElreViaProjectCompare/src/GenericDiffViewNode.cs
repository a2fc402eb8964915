/*
 * Each node pairs a left and a right IDiffGenericNode with a fixed DiffState and forms one row of
 * the tree that GenericDiffViewModel builds and walks by parent and stored index. GetValue turns
 * the diff state and the accept state into per-column display data: a node, colors and a font
 * style. Setting AcceptState raises a change event on the owning model for that row.
 * IsEverythingAccepted and GetAcceptedDiffStateCount check or count accepted rows by recursing
 * through the child list.
 */
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace PELTELOR.ElreVia.ProjectCompare
{
  internal class GenericDiffViewNode : ITreeTableNode2
  {
    private static readonly Color ACCEPT_COLOR = Color.Gold;

    private readonly GenericDiffViewModel _model;

    private readonly GenericDiffViewNode _parent;
    private readonly IDiffGenericNode _leftNode;
    private readonly IDiffGenericNode _rightNode;
    private readonly LList<GenericDiffViewNode> _childNodes = new LList<GenericDiffViewNode>();
    private readonly DiffState _diffState;
    /// <summary>
    /// Not readonly because AddChildNode and SwapChildren rewrite it to match the node's slot in
    /// its parent's _childNodes; the model's sibling navigation reads it, so a stale value would
    /// make next/previous-diff skip or repeat rows.
    /// </summary>
    private int _nIndexInParent;

    private AcceptState _acceptState = AcceptState.None;

    internal GenericDiffViewNode(GenericDiffViewModel model, GenericDiffViewNode parent, IDiffGenericNode leftNode, IDiffGenericNode rightNode, DiffState diffState, int nIndexInParent)
    {
      Debug.Assert(model != null, "model != null");
      this._model = model;
      this._parent = parent;
      this._leftNode = leftNode;
      this._rightNode = rightNode;
      this._diffState = diffState;
      this._nIndexInParent = nIndexInParent;
    }

    internal IDiffGenericNode LeftNode
    {
      get
      {
        return _leftNode;
      }
    }

    internal IDiffGenericNode RightNode
    {
      get
      {
        return _rightNode;
      }
    }

    internal IEnumerable<GenericDiffViewNode> ChildNodes
    {
      get
      {
        return _childNodes;
      }
    }

    internal DiffState DiffState
    {
      get
      {
        return _diffState;
      }
    }

    internal AcceptState AcceptState
    {
      get
      {
        return _acceptState;
      }
      set
      {
        _acceptState = value;
        // The event names the row by its parent and index; a root row has a null parent here.
        _model.RaiseChanged(new TreeTableModelEventArgs(_parent, _nIndexInParent, this));
      }
    }

    internal int IndexInParent
    {
      get
      {
        return _nIndexInParent;
      }
    }

    #region ITreeTableNode2-Members

    public int ChildCount
    {
      get { return _childNodes.Count; }
    }

    public ITreeTableNode GetChild(int nIndex)
    {
      return _childNodes[nIndex];
    }

    public int GetIndex(ITreeTableNode node)
    {
      // Reads the stored index instead of searching the child list, so it relies on that index
      // being kept current; any other node type gives -1.
      if (node is GenericDiffViewNode)
      {
        return ((GenericDiffViewNode)node)._nIndexInParent;
      }
      return -1;
    }

    public object GetValue(int nColumnIndex)
    {
      switch (nColumnIndex)
      {
        case 0:
          // Column 0 shows the left side. The checks run in order Equal, Added, Deleted, Replaced,
          // then everything else. Once a row is accepted it switches to the accept color and shows
          // the right node, or no node for an Added row.
          if (Common.IsEqual(_diffState))
          {
            return new GenericDiffViewNodeData(_leftNode, Color.Black, Color.White, FontStyle.Regular);
          }
          if (Common.IsAdded(_diffState))
          {
            if (Common.IsAnythingAccepted(this.AcceptState))
            {
              return new GenericDiffViewNodeData(null, Color.Blue, ACCEPT_COLOR, FontStyle.Bold);
            }
            else
            {
              return new GenericDiffViewNodeData(_leftNode, Color.Green, Color.LightGray, FontStyle.Bold);
            }
          }
          if (Common.IsDeleted(_diffState))
          {
            if (Common.IsAnythingAccepted(this.AcceptState))
            {
              return new GenericDiffViewNodeData(_rightNode, Color.Blue, ACCEPT_COLOR, FontStyle.Bold);
            }
            else
            {
              return new GenericDiffViewNodeData(null, Color.Blue, Color.LightGray, FontStyle.Bold);
            }
          }
          if (Common.IsReplaced(_diffState))
          {
            if (Common.IsAnythingAccepted(this.AcceptState))
            {
              return new GenericDiffViewNodeData(_rightNode, Color.Red, ACCEPT_COLOR, FontStyle.Bold);
            }
            else
            {
              return new GenericDiffViewNodeData(_leftNode, Color.Red, Color.LightGray, FontStyle.Bold);
            }
          }
          else
          {
            if (Common.IsAnythingAccepted(this.AcceptState))
            {
              return new GenericDiffViewNodeData(_rightNode, Color.Red, ACCEPT_COLOR, FontStyle.Bold);
            }
            {
              return new GenericDiffViewNodeData(_leftNode, Color.Red, Color.LightGray, FontStyle.Bold);
            }
          }

        case 1:
          // Column 1 shows the right side. Here acceptance only changes the back color; the node
          // shown stays the same.
          if (Common.IsEqual(_diffState))
          {
            return new GenericDiffViewNodeData(_rightNode, Color.Black, Color.White, FontStyle.Regular);
          }
          if (Common.IsAdded(_diffState))
          {
            Color backColor = Common.IsAnythingAccepted(this.AcceptState) ? ACCEPT_COLOR : Color.LightGray;
            return new GenericDiffViewNodeData(null, Color.Green, backColor, FontStyle.Bold);
          }
          if (Common.IsDeleted(_diffState))
          {
            Color backColor = Common.IsAnythingAccepted(this.AcceptState) ? ACCEPT_COLOR : Color.LightGray;
            return new GenericDiffViewNodeData(_rightNode, Color.Blue, backColor, FontStyle.Bold);
          }
          else
          {
            Color backColor = Common.IsAnythingAccepted(this.AcceptState) ? ACCEPT_COLOR : Color.LightGray;
            return new GenericDiffViewNodeData(_rightNode, Color.Red, backColor, FontStyle.Bold);
          }

        default:
          throw new ArgumentOutOfRangeException("nColumnIndex");
      }
    }

    public bool HasChildren
    {
      get { return _childNodes.Count > 0; }
    }

    public bool IsEditable(int nColumnIndex)
    {
      return false;
    }

    public ITreeTableNode Parent
    {
      get { return _parent; }
    }

    public void SetValue(int nColumnIndex, object value)
    {
      throw new InvalidOperationException("This node is read-only.");
    }

    public void SwapChildren(int nIndex1, int nIndex2)
    {
      // Both moved children get their stored index updated, so the model's GetNextSiblingNode and
      // GetPreviousSiblingNode still find them after the swap.
      GenericDiffViewNode swapped = _childNodes[nIndex1];
      _childNodes[nIndex1] = _childNodes[nIndex2];
      _childNodes[nIndex2] = swapped;
      _childNodes[nIndex1]._nIndexInParent = nIndex1;
      _childNodes[nIndex2]._nIndexInParent = nIndex2;
    }

    #endregion

    internal void AddChildNode(GenericDiffViewNode childNode)
    {
      if (childNode == null)
      {
        throw new ArgumentNullException("childNode");
      }

      _childNodes.Add(childNode);
      // The index is taken after Add, so it equals the child's position: the first child gets 0,
      // the third gets 2.
      childNode._nIndexInParent = _childNodes.Count - 1;
    }

    /// <summary>
    /// Returns <c>true</c> if the node itself and all childnodes are either equal
    /// or have an <see cref="AcceptState"/> other than <see cref="AcceptState.None"/>.
    /// </summary>
    /// <returns></returns>
    internal bool IsEverythingAccepted()
    {
      // A row fails only when it is not Equal and has AcceptState.None; the first such row found
      // in the depth-first walk ends the search.
      if ((_diffState != DiffState.Equal) && (_acceptState == AcceptState.None))
      {
        return false;
      }
      foreach (GenericDiffViewNode viewNode in _childNodes)
      {
        if (!viewNode.IsEverythingAccepted())
        {
          return false;
        }
      }
      return true;
    }

    internal int GetAcceptedDiffStateCount(DiffState state)
    {
      int nCount = 0;
      // A row counts when its state masked bitwise with state differs from DiffState.Equal and any
      // accept state is set. Child counts are then summed recursively, so GetAcceptedCount on the
      // model totals the whole tree.
      if (((this.DiffState & state) != DiffState.Equal) && (this.AcceptState != AcceptState.None))
      {
        nCount++;
      }
      foreach (GenericDiffViewNode viewNode in _childNodes)
      {
        nCount += viewNode.GetAcceptedDiffStateCount(state);
      }
      return nCount;
    }

    /// <summary>
    /// Returns a tool tip for a table cell by calling <see cref="IDiffGenericNode.GetString"/> on
    /// the corresponding <see cref="IDiffGenericNode"/>.
    /// </summary>
    /// <param name="nColumnIndex"></param>
    /// <returns></returns>
    public string GetToolTipText(int nColumnIndex)
    {
      switch (nColumnIndex)
      {
        case 0:
          // Returns an empty string when the side is null, as on the empty side of added or deleted rows.
          return _leftNode != null ? _leftNode.GetString() : string.Empty;

        case 1:
          // An empty string is returned when this side is null, as on the empty side of Added or
          // Deleted rows.
          return _rightNode != null ? _rightNode.GetString() : string.Empty;

        default:
          return string.Empty;
      }
    }
  }

  /// <summary>
  /// Immutable cell payload that GetValue creates fresh on each call for the renderer.
  /// </summary>
  internal class GenericDiffViewNodeData
  {
    /// <summary>
    /// Null for the empty side of a row; for example, column 1 of an Added row and column 0 of an
    /// unaccepted Deleted row.
    /// </summary>
    internal readonly IDiffGenericNode Node;
    internal readonly Color ForeColor;
    internal readonly Color BackColor;
    internal readonly FontStyle FontStyle;

    internal GenericDiffViewNodeData(IDiffGenericNode node, Color foreColor, Color backColor, FontStyle fontStyle)
    {
      Node = node;
      ForeColor = foreColor;
      BackColor = backColor;
      FontStyle = fontStyle;
    }
  }
}
