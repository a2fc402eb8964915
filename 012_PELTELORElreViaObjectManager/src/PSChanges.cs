using System;

using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
  /// <summary>
  /// Datastructure for describing changes of the project structure
  /// </summary>
  internal abstract class AbstractPSChange : IPSChange
  {
    #region Construction

    /// <summary>
    /// Every change must name a node; a null node is rejected here.
    /// </summary>
    internal AbstractPSChange(IPSNode affectedNode)
    {
      if (affectedNode == null)
        throw new ArgumentNullException(nameof(affectedNode));
      _affectedNode = affectedNode;
    } //AbstractPSChange

    #endregion

    #region Enumerators

    #endregion

    #region Events

    #endregion

    #region Properties

    /// <summary>
    /// Gets the action which was performed on the node <see cref="AffectedNode"/>. 
    /// </summary>
    public abstract PSChangeAction Action {get;}

    /// <summary>
    /// Gets the node which is affected by this change.
    /// </summary>
    public IPSNode AffectedNode => _affectedNode;

    #endregion

    #region Methods

    #endregion

    #region Private and Internal members

    // affected node
    private readonly IPSNode _affectedNode;

    #endregion

  }


  /// <summary>
  /// Datastructure for representing a node addition
  /// </summary>
  internal class PSAdd : AbstractPSChange, IPSAdd
  {
    #region Construction

    /// <summary>
    /// pastedObject is not checked and may be null.
    /// </summary>
    internal PSAdd(IPSNode affectedNode, IPastedObject pastedObject)
      : base(affectedNode)
    {
      _pastedObject = pastedObject;
    } //PSAdd

    #endregion

    #region Enumerators

    #endregion

    #region Events

    #endregion

    #region Properties

    /// <summary>
    /// Gets the action which was performed on the node <see cref="AbstractPSChange.AffectedNode"/>. 
    /// </summary>
    public override PSChangeAction Action => PSChangeAction.Add;

    /// <summary>
    /// Gets pasted object data.
    /// </summary>
    public IPastedObject PastedObject => _pastedObject;

    #endregion

    #region Methods

    #endregion

    #region Private and Internal members

    // pasted object
    private readonly IPastedObject _pastedObject;

    #endregion

  }


  /// <summary>
  /// Datastructure for representing a node deletion
  /// </summary>
  internal class PSRemove : AbstractPSChange, IPSRemove
  {
    #region Construction

    /// <summary>
    /// The removed object is kept separately, since the affected node may already be gone from the
    /// tree.
    /// </summary>
    internal PSRemove(IPSNode affectedNode, IObject obj)
      : base(affectedNode)
    {
      _object = obj;
    } //PSRemove

    #endregion

    #region Enumerators

    #endregion

    #region Events

    #endregion

    #region Properties

    /// <summary>
    /// Gets the action which was performed on the node <see cref="AbstractPSChange.AffectedNode"/>. 
    /// </summary>
    public override PSChangeAction Action => PSChangeAction.Remove;

    /// <summary>
    /// Gets removed object.
    /// </summary>
    public IObject Object => _object;

    #endregion

    #region Methods

    #endregion

    #region Private and Internal members

    // affected object
    private readonly IObject _object;

    #endregion

  }


  /// <summary>
  /// Datastructure for representing a node move
  /// </summary>
  internal class PSMove : AbstractPSChange, IPSMove
  {
    #region Construction

    /// <summary>
    /// Both the old and new positions are kept, so the move can be reversed; neither parent is
    /// checked for null.
    /// </summary>
    internal PSMove(IPSNode affectedNode, IPSNode oldParentNode, int nOldIndex, IPSNode newParentNode, int nNewIndex)
      : base(affectedNode)
    {
      _oldParentNode = oldParentNode;
      _nOldIndex = nOldIndex;
      _newParentNode = newParentNode;
      _nNewIndex = nNewIndex;
    } //PSMove

    #endregion

    #region Enumerators

    #endregion

    #region Events

    #endregion

    #region Properties

    /// <summary>
    /// Gets the action which was performed on the node <see cref="AbstractPSChange.AffectedNode"/>. 
    /// </summary>
    public override PSChangeAction Action => PSChangeAction.Move;

    /// <summary>
    /// Gets the parent node before move.
    /// </summary>
    public IPSNode OldParentNode => _oldParentNode;

    /// <summary>
    /// Gets the node's index before move.
    /// </summary>
    public int OldIndex => _nOldIndex;

    /// <summary>
    /// Gets the new parent node.
    /// </summary>
    public IPSNode NewParentNode => _newParentNode;

    /// <summary>
    /// Gets the new node index.
    /// </summary>
    public int NewIndex => _nNewIndex;

    #endregion

    #region Methods

    #endregion

    #region Private and Internal members

    // old parent node
    private readonly IPSNode _oldParentNode;

    // old node index
    private readonly int _nOldIndex;

    // new parent node
    private readonly IPSNode _newParentNode;

    // new node index
    private readonly int _nNewIndex;

    #endregion

  }


  /// <summary>
  /// Datastructure for representing a node re-naming
  /// </summary>
  internal class PSRename : AbstractPSChange, IPSRename
  {
    #region Construction

    /// <summary>
    /// Both names are stored so that the rename can be undone.
    /// </summary>
    internal PSRename(IPSNode affectedNode, string stOldName, string stNewName)
      : base(affectedNode)
    {
      _stOldName = stOldName;
      _stNewName = stNewName;
    } //PSRename

    #endregion

    #region Enumerators

    #endregion

    #region Events

    #endregion

    #region Properties

    /// <summary>
    /// Gets the action which was performed on the node <see cref="AbstractPSChange.AffectedNode"/>. 
    /// </summary>
    public override PSChangeAction Action => PSChangeAction.Rename;

    /// <summary>
    /// Gets the name before rename.
    /// </summary>
    public string OldName => _stOldName;

    /// <summary>
    /// Gets the new object name.
    /// </summary>
    public string NewName => _stNewName;

    #endregion

    #region Methods

    #endregion

    #region Private and Internal members

    // old name
    private readonly string _stOldName;

    // new name
    private readonly string _stNewName;

    #endregion

  }


  /// <summary>
  /// Datastructure for representing open node editing/modification
  /// </summary>
  internal class PSModify : AbstractPSChange, IPSModify
  {
    #region Construction

    /// <summary>
    /// The editor is stored untyped as object and is not checked for null.
    /// </summary>
    internal PSModify(IPSNode affectedNode, object editor)
      : base(affectedNode)
    {
      _editor = editor;
    } //PSModify

    #endregion

    #region Enumerators

    #endregion

    #region Events

    #endregion

    #region Properties

    /// <summary>
    /// Gets the action which was performed on the node <see cref="AbstractPSChange.AffectedNode"/>. 
    /// </summary>
    public override PSChangeAction Action => PSChangeAction.OpenNodeEditor;

    /// <summary>
    /// Gets the node editor.
    /// </summary>
    public object Editor => _editor;

    #endregion

    #region Methods

    #endregion

    #region Private and Internal members

    // node editor
    private readonly object _editor;

    #endregion

  }


  /// <summary>
  /// Datastructure for project structure change queue elements
  /// </summary>
  internal class PSChangePlusEventIndex
  {

    #region Construction

    #endregion

    #region Enumerators

    #endregion

    #region Events

    #endregion

    #region Properties

    // change
    internal readonly IPSChange Change;

    // event index
    internal readonly int EventIndex;

    #endregion

    #region Methods

    #endregion

    #region Private and Internal members

    /// <summary>
    /// Pairs a change with the index of the event it belongs to, for use in the change queue.
    /// </summary>
    internal PSChangePlusEventIndex(IPSChange change, int nEventIndex)
    {
      Change = change;
      EventIndex = nEventIndex;
    } //PSChangePlusEventIndex

    #endregion

  }

}
