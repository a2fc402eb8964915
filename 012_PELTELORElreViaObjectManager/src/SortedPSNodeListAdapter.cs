/*
 * Wraps each input node with its input position, links it to the wrapper of its parent when that
 * parent is also in the input, and sorts the wrappers with PSNodeAndPosition.CompareTo. Ordering
 * is by depth level first, then among siblings by index, then cousins by the order of their
 * parents, and finally by parent GUID and input position. The sorted nodes are read through Count,
 * the indexer and ToArrayList; RemoveAt drops an entry without sorting again.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Sorts the given PSNodes by hierarchy levels, then implicit order (parent node first), then index, then the original order.
	/// </summary>
	internal class SortedPSNodeListAdapter
	{

		/// <summary>
		/// The cast sends the generic sequence to the non-generic constructor so both share one
		/// body.
		/// </summary>
		public SortedPSNodeListAdapter(IEnumerable<IPSNode> nodes) : this((IEnumerable) nodes) {}

		private LList<PSNodeAndPosition> _list = new LList<PSNodeAndPosition>();

		public SortedPSNodeListAdapter(IEnumerable nodes)
		{
			// A null sequence leaves the list empty instead of throwing.
			if(nodes == null)
        return;
			int nPosition = 0;
			LDictionary<Guid, PSNodeAndPosition> nodesBy_Guid = new LDictionary<Guid, PSNodeAndPosition>();
			// Each element is cast to IPSNode, so an element of another type throws
			// InvalidCastException; with a duplicate GUID both entries stay in the list, but the
			// later one becomes the parent-link target.
			foreach(IPSNode node in nodes)
			{
				PSNodeAndPosition nodeAndPosition = new PSNodeAndPosition(node, nPosition);
				_list.Add(nodeAndPosition);
				++nPosition;
				nodesBy_Guid[node.ObjectGuid] = nodeAndPosition;
			}
			// Parents are linked in a second pass because a parent may come after its child in the
			// input.
			foreach(PSNodeAndPosition nodeAndPosition in _list)
			{
				if(nodeAndPosition.Node.ParentNode != null)
				{
					PSNodeAndPosition parentNodeAndPosition;
					nodesBy_Guid.TryGetValue(nodeAndPosition.Node.ParentNode.ObjectGuid, out parentNodeAndPosition);
					if(parentNodeAndPosition != null)
					{
						nodeAndPosition.Parent = parentNodeAndPosition;
					}
				}
			}
			_list.Sort();
		}

		public ArrayList ToArrayList()
		{
			ArrayList arrayList = new ArrayList();
			foreach(PSNodeAndPosition nodeAndPosition in _list)
      {
        arrayList.Add(nodeAndPosition.Node);
      }
			return arrayList;
		}

    public int Count => _list.Count;

    public IPSNode this[int index] => _list[index].Node;

    public void RemoveAt(int index)
    {
      _list.RemoveAt(index);
    }

    #region Helper classes

    private class PSNodeAndPosition : IComparable<PSNodeAndPosition>
    {

      public IPSNode Node { get; }

      public int Index { get; }

      public int Level { get; }

      public int Position { get; }

      public PSNodeAndPosition Parent {get ; set ; }

      public PSNodeAndPosition(IPSNode node, int position)
      {
        Node = node;
        Index = node.Index;
        Level = node.GetLevel();
        Position = position;
      }

      public int CompareTo(PSNodeAndPosition other)
      {
        if (ReferenceEquals(this, other))
        {
          return 0;
        }
        // Shallower nodes sort first: level 1 against level 3 gives -2.
        if (Level!=other.Level)
        {
          return Level-other.Level;
        }
        Guid own_parentGuid = Node.ParentNode != null ? Node.ParentNode.ObjectGuid : Guid.Empty;
        Guid other_parentGuid = other.Node.ParentNode != null ? other.Node.ParentNode.ObjectGuid : Guid.Empty;
        if(own_parentGuid==other_parentGuid)
        {
          // Among siblings, nodes with a negative index come first, in input order; indexes -1, 2,
          // 0 at positions 0, 1, 2 sort as -1, 0, 2.
          if(Index<0 && other.Index<0)
          {
            return Position-other.Position;
          }
          else if(Index<0)
          {
            return -1;
          }
          else if(other.Index<0)
          {
            return 1;
          }
          else
          {
            return Index!=other.Index ? Index-other.Index : Position-other.Position;
          }
        }
        else
        {
          // Cousins are ordered by their parents; if both are missing, the parents' GUIDs and
          // then the input order decide.
          if(Parent != null && other.Parent != null)
          {
            int nCompareResult = Parent.CompareTo(other.Parent);
            if(nCompareResult != 0)
            {
              return nCompareResult;
            }
          }
          else if(Parent == null && other.Parent != null)
          {
            return -1;
          }
          else if(Parent != null && other.Parent == null)
          {
            return 1;
          }
        }
        // Reached when both parent wrappers compare equal or both are missing.
        int nGuidCompare = own_parentGuid.CompareTo(other_parentGuid);
        return nGuidCompare != 0 ? nGuidCompare : Position-other.Position;
      } //IComparable<PSNodeAndPosition>/CompareTo

    } //PSNodeAndPosition

    #endregion

  }
}
