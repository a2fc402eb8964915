using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
  /// <summary>
  /// This class represents a container used to store child nodes of a <see cref="StructuredView"/> or a <see cref="IPSNode"/>.
  /// </summary>
  public abstract class SVNodeContainer
  {
    #region Construction
    
    /// <summary>
    /// Nothing to do here 
    /// </summary>
    protected SVNodeContainer()
    {
    }

    #endregion


    #region Methods

    /// <summary>
    /// Gets all child nodes from this Container.
    /// </summary>
    public ISVNode[] Children
    {
      get
      {
        ISVNode[] retVal = new ISVNode[_children.Count];
        for (int i = 0; i < _children.Count; i++) {
          // Only GUIDs are stored, and the view resolves or creates the node for each one on every
          // access.
          retVal[i] = SV.GetOrCreateNode(_children[i]);
        }

        return retVal;
      }
    }

    /// <summary>
    /// Gets the number of child nodes in this Container.
    /// </summary>
    public int ChildCount => _children.Count;

    /// <summary>
    /// Gets the child node with the specified index.
    /// </summary>
    /// <param name="nIndex">Index of the node.</param>
    /// <returns>The child node with the given index.</returns>
    public ISVNode GetChild(int nIndex)
    {
      return SV.GetOrCreateNode(_children[nIndex]);
    }

    /// <summary>
    /// Adds a child node to this container.
    /// </summary>
    /// <param name="objectGuid">The guid of the node to add.</param>
    internal void AddNode(Guid objectGuid)
    {
      _children.Add(objectGuid);
      SVNode child = SV.GetOrCreateNode(objectGuid) as SVNode;
      Debug.Assert(child != null);
      // If this container is the view rather than a node, the cast gives null and the child ends
      // up with no parent.
      child.SetParent(this as SVNode);
    }

    /// <summary>
    /// Removes a child node from this container.
    /// </summary>
    /// <param name="objectGuid">The guid of the node to remove.</param>
    internal void RemoveNode(Guid objectGuid)
    {
      // Only the first matching GUID is removed, but the parent is cleared in any case.
      _children.Remove(objectGuid);
      SVNode child = SV.GetOrCreateNode(objectGuid) as SVNode;
      Debug.Assert(child != null);
      child.SetParent(null);
    }

    /// <summary>
    /// Removes all child nodes from this container.
    /// </summary>
    internal void ClearNodes()
    {
      // This clears only the GUID list; the children keep their parent link.
      _children.Clear();
    }

    /// <summary>
    /// Gets the flag, whether an existing folder is available, 
    /// that is equal to the new folder, to be pasted.
    /// </summary>
    /// <param name="pastedObject">The data of the new folder, to be pasted.</param>
    /// <param name="existingObjectGuid"> The GUID of the existing folder if one was found, otherwise Guid.Empty. </param>
    /// <returns>True, when an existing folder was found. False otherwise.</returns>
    internal bool IsFolderExisting(IPastedObject pastedObject, out Guid existingObjectGuid)
    {
      if (pastedObject != null)
      {
        for (int i = 0; i < ChildCount; i++) {
          ISVNode childNode = GetChild(i);
          // An existing folder counts as a match only if its type is the same as the pasted
          // object's type and its name is equal.
          if (childNode.IsFolder && childNode.ObjectType == pastedObject.Object.GetType() && childNode.Name == pastedObject.Name) {
            existingObjectGuid = childNode.ObjectGuid;
            return true;
          }
        }
      }

      existingObjectGuid = Guid.Empty;
      return false;
    }

    /// <summary>
    /// Gests a free folder name, that is not used by an other existing folder.
    /// </summary>
    /// <param name="existingName">The name of the existing folder.</param>
    /// <returns>An name, that can be used as folder name.</returns>
    internal string FindFreeFolderName(string existingName)
    {
      // Trying up to ChildCount+1 suffixes always finds a free one, since at most ChildCount names
      // can be taken. Example: with 2 children, "F_1" through "F_3" are tried.
      for (int underline = 1; underline <= ChildCount + 1; underline++) {
        string stName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", existingName, underline);
        bool nameUsed = false;
        for (int i = 0; i < ChildCount; i++) {
          ISVNode childNode = GetChild(i);
          if (childNode.IsFolder && childNode.Name == stName) {
            nameUsed = true;
            break;
          }
        }

        if (!nameUsed) {
          return stName;
        }
      }

      Trace.Fail("FindFreeFolderName Collision");
      // This is reached only if the bound above fails; the GUID suffix keeps the name unique
      // anyway.
      return existingName + "_" + Guid.NewGuid().ToString();
    }
    #endregion


    #region Properties

    /// <summary>
    /// Gets the <see cref="StructuredView"/> this container belongs to.
    /// </summary>
    protected StructuredView SV
    {
      get
      {
        // SV must be assigned by a derived class before any child is accessed; until then every
        // call throws.
        if (_structuredView == null) {
          throw new InvalidOperationException("The structured view has not been set yet.");
        }
        return _structuredView;
      }
      set
      {
        if (value == null) {
          throw new ArgumentNullException();
        }
        _structuredView = value;
      }
    }

    #endregion


    #region Other members

    private StructuredView _structuredView;

    /// <summary>
    /// Contains child objects' GUIDs.
    /// </summary>
    private LList<Guid> _children = new LList<Guid>();

    #endregion

  }
}
