using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.VarDeclObject;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELTELOR.ElreVia.ProjectCompare
{
  /// <summary>
  /// Delivers the objects of two projects: the left (new) one and the right (old) one. Both trees are
  /// read when the provider is created, so the projects may be closed afterwards.
  /// </summary>
  internal class ProjectContentProvider : IDiffGenericContentProvider
  {
    private readonly IDiffGenericNode _leftTree;
    private readonly IDiffGenericNode _rightTree;

    internal ProjectContentProvider(IDiffGenericViewer parentViewer, int nLeftProjectHandle, int nRightProjectHandle)
    {
      ParentViewer = parentViewer;
      _leftTree = new ProjectDiffNode(nLeftProjectHandle);
      _rightTree = new ProjectDiffNode(nRightProjectHandle);
    }

    public IDiffGenericNode GetLeftTree()
    {
      return _leftTree;
    }

    public IDiffGenericNode GetRightTree()
    {
      return _rightTree;
    }

    public IDiffGenericViewer ParentViewer { get; }
  }

  /// <summary>
  /// The objects of a project, ordered by full name and matched by name; an object on one side only is
  /// an addition or deletion, never the change of another object.
  /// </summary>
  internal class ProjectDiffNode : IDiffGenericListComparisonChildrenNode, IDiffGenericListComparisonDisableOpposeChanges
  {
    internal ProjectDiffNode(int nProjectHandle)
    {
      IObjectManager objectManager = SystemInstances.ObjectManager;
      ChildNodes = objectManager.GetAllObjects(nProjectHandle)
        .Select(objectGuid => (IDiffGenericNode)new ObjectDiffNode(objectManager.GetFullName(nProjectHandle, objectGuid), objectManager.GetObjectToRead(nProjectHandle, objectGuid).Object))
        .OrderBy(node => node.GetString(), StringComparer.Ordinal)
        .ToList();
    }

    public IList<IDiffGenericNode> ChildNodes { get; }

    public bool EqualsFlat(IDiffGenericNode other)
    {
      return other is ProjectDiffNode;
    }

    public string GetString()
    {
      return string.Empty;
    }
  }

  /// <summary>
  /// An object by its full name; its children are the lines of its embedded texts (declaration, then
  /// implementation), compared line by line.
  /// </summary>
  internal class ObjectDiffNode : IDiffGenericListComparisonChildrenNode
  {
    private readonly string _stName;

    internal ObjectDiffNode(string stName, IObject obj)
    {
      _stName = stName;
      ChildNodes = (obj.EmbeddedObjects ?? new IEmbeddedObject[0])
        .Select(embeddedObject => (embeddedObject as ITextVarDeclObject)?.TextDocument ?? (embeddedObject as IImplementationObject)?.TextDocument)
        .Where(stText => !string.IsNullOrEmpty(stText))
        .SelectMany(stText => stText.Replace("\r\n", "\n").Split('\n'))
        .Select(stLine => (IDiffGenericNode)new LineDiffNode(stLine))
        .ToList();
    }

    public IList<IDiffGenericNode> ChildNodes { get; }

    public bool EqualsFlat(IDiffGenericNode other)
    {
      return other is ObjectDiffNode && ((ObjectDiffNode)other)._stName == _stName;
    }

    public string GetString()
    {
      return _stName;
    }
  }

  /// <summary>
  /// One line of an object's text.
  /// </summary>
  internal class LineDiffNode : IDiffGenericNode
  {
    private static readonly IList<IDiffGenericNode> NO_CHILDREN = new IDiffGenericNode[0];

    private readonly string _stLine;

    internal LineDiffNode(string stLine)
    {
      _stLine = stLine;
    }

    public IList<IDiffGenericNode> ChildNodes
    {
      get { return NO_CHILDREN; }
    }

    public bool EqualsFlat(IDiffGenericNode other)
    {
      return other is LineDiffNode && ((LineDiffNode)other)._stLine == _stLine;
    }

    public string GetString()
    {
      return _stLine;
    }
  }
}
