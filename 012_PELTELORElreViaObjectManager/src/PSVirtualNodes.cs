/*
 * Holds the data for adding virtual nodes to the project structure as three immutable records.
 * AdditionRoot pairs an existing parent node with a virtual node to go beneath it. VirtualPSNode
 * describes a node that is not yet in the structure: its GUID, type, name, child descriptions,
 * object and properties. AdditionResult reports one addition: the real node, the virtual node it
 * came from, an exception thrown while adding, and exceptions collected while events ran.
 */
using System;
using System.Collections.Generic;

using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
  internal class AdditionRoot<TVirtualPSNode> : IVirtualPSRoot<TVirtualPSNode>
    where TVirtualPSNode : IVirtualPSNode
  {
    /// <summary>
    /// Neither argument is checked, so a null parent or node is stored and returned as given.
    /// </summary>
    internal AdditionRoot(IPSNode parent, TVirtualPSNode node)
    {
      _parent = parent;
      _node = node;
    } //AdditionRoot

    public IPSNode Parent => _parent;

    public TVirtualPSNode Node => _node;

    private readonly IPSNode _parent;
    private readonly TVirtualPSNode _node;
  } //AdditionRoot

  internal class VirtualPSNode : IVirtualPSNode
  {
    /// <summary>
    /// A null in any reference argument throws ArgumentNullException naming that parameter before
    /// any field is set; objectGuid is a value type and is not checked, so Guid.Empty is accepted.
    /// </summary>
    internal VirtualPSNode(Guid objectGuid, Type objectType, string stName, IEnumerable<IVirtualPSNode> childNodes, IObject obj, IObjectProperty[] properties)
    {
      if (objectType == null) {
        throw new ArgumentNullException(nameof(objectType));
      }
      if (stName == null) {
        throw new ArgumentNullException(nameof(stName));
      }
      if (childNodes == null) {
        throw new ArgumentNullException(nameof(childNodes));
      }
      if (obj == null) {
        throw new ArgumentNullException(nameof(obj));
      }
      if (properties == null) {
        throw new ArgumentNullException(nameof(properties));
      }
      _objectGuid = objectGuid;
      _objectType = objectType;
      _stName = stName;
      // The sequence is stored by reference, not copied, so a lazily evaluated sequence is
      // evaluated again on each enumeration of ChildNodes.
      _childNodes = childNodes;
      _object = obj;
      _properties = properties;
    } //VirtualPSNode

    public Guid ObjectGuid => _objectGuid;

    public Type ObjectType => _objectType;

    public string Name => _stName;

    public IEnumerable<IVirtualPSNode> ChildNodes => _childNodes;

    public IObject GetObject()
    {
      return _object;
    } //GetObject

    /// <summary>
    /// Returns the stored array itself, so a caller who changes an element changes what later calls
    /// return.
    /// </summary>
    public IObjectProperty[] GetProperties()
    {
      return _properties;
    } //GetProperties

    private readonly Guid _objectGuid;
    private readonly Type _objectType;
    private readonly string _stName;
    private readonly IEnumerable<IVirtualPSNode> _childNodes;
    private readonly IObject _object;
    private readonly IObjectProperty[] _properties;
  } //VirtualPSNode

  internal class AdditionResult<TVirtualPSNode> : IVirtualPSNodeAdditionResult<TVirtualPSNode>
    where TVirtualPSNode : IVirtualPSNode
  {
    /// <summary>
    /// No argument is checked; null values pass straight through to the matching properties.
    /// </summary>
    internal AdditionResult(IPSNode realNode, TVirtualPSNode virtualNode, Exception additionException,
      ICollection<Exception> eventExceptions)
    {
      _realNode = realNode;
      _virtualNode = virtualNode;
      _additionException = additionException;
      _eventExceptions = eventExceptions;
    } //AdditionResult

    public IPSNode RealNode => _realNode;

    public TVirtualPSNode VirtualNode => _virtualNode;

    public Exception ExceptionDuringAddition => _additionException;

    public ICollection<Exception> ExceptionsDuringEvents => _eventExceptions;

    private readonly IPSNode _realNode;
    private readonly TVirtualPSNode _virtualNode;
    private readonly Exception _additionException;
    private readonly ICollection<Exception> _eventExceptions;
  } //AdditionResult
}
