using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{

/// <summary>
/// Mirrors the object manager's object tree as IPSNode instances cached in _allNodes, keyed by
/// object guid. Object manager events for this project are turned into IPSChange entries and
/// queued. Each flush consolidates the queue and raises Changed, TransactionCompleted or
/// TransactionAborted.
/// </summary>
internal class ProjectStructure : IProjectStructure9
{
	#region Private members

	private Project _project;

	private LDictionary<Guid, AbstractPSNode> _allNodes =
		new LDictionary<Guid, AbstractPSNode>();

	private LList<PSChangePlusEventIndex> _pendingChanges =
		new LList<PSChangePlusEventIndex>();

	/// <summary>
	/// Filled in parallel with _pendingChanges but flushed only when RaisePendingChanges gets true.
	/// It can therefore span several Changed notifications and feeds QueryRollback,
	/// TransactionCompleted and TransactionAborted. HandleUndoMgrAfterEndCompoundAction passes
	/// false, so only _pendingChanges is emptied there.
	/// </summary>
	private LList<PSChangePlusEventIndex> _pendingChanges2 =
		new LList<PSChangePlusEventIndex>();

	/// <summary>
	/// Contains an instance of the ObjectData object if objects were stored for the
	/// current transaction. It is set to null after the stored objects were restored
	/// or committed.
	/// </summary>
	private ITransactionObjectData _transactionObjectData;

	/// <summary>
	/// Is set to true only in the RaisePendingChanges() method with the help of a try/finally
	/// clause if the method determined that a rollback must be performed.
	/// </summary>
	private bool _bDuringContentRollback;

	#endregion

	internal ProjectStructure(Project project)
	{
		if (project == null)
			throw new ArgumentNullException("project");

		_project = project;
	}

	#region IProjectStructure Members

	public int ProjectHandle
	{
		get	{ return _project.Handle; }
	}

	/// <summary>
	/// Only nodes without a parent are returned. GetAllNodes returns every node that is not
	/// removed.
	/// </summary>
	public IPSNode[] GetNodes()
	{
		LList<IPSNode> topLevelNodes = new LList<IPSNode>();

		Guid[] rootGuids = APEnvironment.ObjectMgr.GetAllObjects(ProjectHandle);
		foreach (Guid rootGuid in rootGuids)
		{
			IPSNode node = GetNode(rootGuid);
			if (node.ParentNode == null)
				topLevelNodes.Add(node);
		}

		return topLevelNodes.ToArray();
	}

	/// <summary>
	/// Without bRecursive, only top-level nodes are found. Removed nodes are never returned.
	/// </summary>
	public IPSNode FindNode(Guid objectGuid, bool bRecursive)
	{
		AbstractPSNode node = GetNode(objectGuid);
		if (node == null || node.IsRemoved)
			return null;

		if (bRecursive || node.ParentNode == null)
			return node;

		return null;
	}

	public IPSNode AddNode(Guid objectGuid, IObject obj, string stName)
	{
		using (SaveCritical.Xaction())
		{
			Guid newGuid;
			StructuredView view = GetStructuredView(obj.GetType());
			view.AddObject(objectGuid, obj, stName, null, false, out newGuid);
			// Guid.Empty from AddObject means nothing was added, and null is returned.
			return (newGuid != Guid.Empty ? FindNode(newGuid, true) : null);
		}
	}

	public IPSNode AddNodeUnchecked(Guid objectGuid, IObject obj, string stName)
	{
		using (SaveCritical.Xaction())
		{
			Guid newGuid;
			StructuredView view = GetStructuredView(obj.GetType());
			view.AddObject(objectGuid, obj, stName, null, true, out newGuid);
			return (newGuid != Guid.Empty ? FindNode(newGuid, true) : null);
		}
	}

	public IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>>
		AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots,
		ObjectWasAddedHandler<TVirtualPSNode> creationHandler)
		where TVirtualPSNode : IVirtualPSNode
	{
		using (SaveCritical.Xaction())
		{
			ObjectAdditionProgressHandler<TVirtualPSNode> progressHandler = delegate
				(TVirtualPSNode virtualPSNode, Guid parentGuid, Guid newGuid, ObjectAdditionProgressType type)
			{
				// Only the ObjectAddedToPstructure progress step reaches the old-style handler.
				// Other progress types are dropped.
				if (type == ObjectAdditionProgressType.ObjectAddedToPstructure)
					creationHandler(virtualPSNode, parentGuid, newGuid);
			};

			return AddMultipleObjects(roots, progressHandler, true, ActionContext.User);
		}
	}

	public IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>>
		AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots,
		ObjectAdditionProgressHandler<TVirtualPSNode> creationHandler)
		where TVirtualPSNode : IVirtualPSNode
	{
		using (SaveCritical.Xaction())
		{
			return AddMultipleObjects(roots, creationHandler, true, ActionContext.User);
		}
	}

	public IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>>
		AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots,
		ObjectAdditionProgressHandler<TVirtualPSNode> creationHandler, bool setPastedObject)
		where TVirtualPSNode : IVirtualPSNode
	{
		using (SaveCritical.Xaction())
		{
			return AddMultipleObjects(roots, creationHandler, setPastedObject, ActionContext.User);
		}
	}

	public IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>>
		AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots,
		ObjectAdditionProgressHandler<TVirtualPSNode> creationHandler, bool setPastedObject,
		ActionContext context)
		where TVirtualPSNode : IVirtualPSNode
	{
		using (SaveCritical.Xaction())
		{
			LList<SVMultipleAdditionData<TVirtualPSNode>> svPendingAdditions =
				new LList<SVMultipleAdditionData<TVirtualPSNode>>();

			foreach (IVirtualPSRoot<TVirtualPSNode> root in roots)
			{
				AddMultipleRecursively(svPendingAdditions, null, root.Parent, root.Node, creationHandler,
					setPastedObject, context);
			}

			// No additions means no call into StructuredView and an empty result.
			if (svPendingAdditions.Count == 0)
				return new IVirtualPSNodeAdditionResult<TVirtualPSNode>[0];

			Fun.StableSort(
				new Comparison<SVMultipleAdditionData<TVirtualPSNode>>(CompareByLevelAndIndex),
				svPendingAdditions
			);

			//Add the nodes in one atom to allow a single transaction with validation of
			//IObjectManager2.ChangeStarted instead of one for each object.
			StructuredView.AddMultipleObjects(svPendingAdditions, ProjectHandle);

			// Results follow the sorted order, shallow levels first, not the order of roots.
			// Callers match them through CallerContext. An addition that produced no guid gives a
			// result with a null node.
			LList<IVirtualPSNodeAdditionResult<TVirtualPSNode>> result =
				new LList<IVirtualPSNodeAdditionResult<TVirtualPSNode>>(svPendingAdditions.Count);

			foreach (SVMultipleAdditionData<TVirtualPSNode> pendingAdd in svPendingAdditions)
			{
				IPSNode psNewNode = null;
				Guid newGuid = pendingAdd.NewGuid;
				if (newGuid != Guid.Empty)
					psNewNode = FindNode(newGuid, true);

				result.Add(new AdditionResult<TVirtualPSNode>(psNewNode, pendingAdd.CallerContext,
					pendingAdd.AdditionException, pendingAdd.EventExceptions));
			}

			return result;
		}
	}

	/// <summary>
	/// Queues the virtual node below its parent (a real node, or the virtual parent's data), then its
	/// children below it.
	/// </summary>
	private void AddMultipleRecursively<TVirtualPSNode>(LList<SVMultipleAdditionData<TVirtualPSNode>> svPendingAdditions,
		SVMultipleAdditionData<TVirtualPSNode> parentData, IPSNode parentNode, IVirtualPSNode virtualNode,
		ObjectAdditionProgressHandler<TVirtualPSNode> creationHandler, bool setPastedObject, ActionContext context)
		where TVirtualPSNode : IVirtualPSNode
	{
		SVMultipleAdditionData<TVirtualPSNode> data = new SVMultipleAdditionData<TVirtualPSNode>(ProjectHandle, parentData, parentNode,
			(TVirtualPSNode)virtualNode, creationHandler, setPastedObject);
		svPendingAdditions.Add(data);
		foreach (IVirtualPSNode child in virtualNode.ChildNodes)
			AddMultipleRecursively(svPendingAdditions, data, null, child, creationHandler, setPastedObject, context);
	}

	/// <summary>
	/// Used with a stable sort, so returning 0 keeps the caller's order. Siblings that all have
	/// indices sort by index. Indexed siblings go before unindexed ones. Example: sibling indices
	/// 2, -1, 0 end up as 0, 2, -1. Nodes with different parents on one level keep their order.
	/// </summary>
	private static int CompareByLevelAndIndex<TVirtualPSNode>(SVMultipleAdditionData<TVirtualPSNode> x,
		SVMultipleAdditionData<TVirtualPSNode> y)
	{
		//Add shallower nodes ("level" is in ascending order) before deeper nodes.
		int nCompare = x.Level.CompareTo(y.Level);
		if (nCompare != 0)
			return nCompare;

		if (x.HasSameParentAs(y))
		{
			// For robustness' sake, try to preserve the indices from the
			//virtual tree.
			if (x.Index != -1 && y.Index != -1)
				return x.Index.CompareTo(y.Index);

			//If there are no "indexed" nodes, keep the original order,
			//otherwise position indexed nodes before unindexed ones.
			if (x.Index != -1)
				return -1;
			if (y.Index != -1)
				return 1;
		}
		return 0;
	}

	public string GetUniqueName(Guid namespaceGuid, string stBaseName,
		out Guid conflictingObjectGuid)
	{
		return APEnvironment.ObjectMgr.GetUniqueName(
			 ProjectHandle, Guid.Empty, namespaceGuid, stBaseName, out conflictingObjectGuid);
	}

	public IPSNode[] GetAllNodes()
	{
		LList<IPSNode> result = new LList<IPSNode>();

		Guid[] rootGuids = APEnvironment.ObjectMgr.GetAllObjects(ProjectHandle);
		foreach (Guid rootGuid in rootGuids)
		{
			var node = GetNode(rootGuid);
			if (!node.IsRemoved)
				result.Add(node);
		}

		return result.ToArray();
	}

	public void RemoveNodes(IPSNode[] nodes)
	{
		using (SaveCritical.Xaction())
		{
			if (nodes == null)
				throw new ArgumentNullException("nodes");

			LList<ISVNode> rootPousNodes = new LList<ISVNode>();
			LList<ISVNode> rootDevicesNodes = new LList<ISVNode>();
			LList<ISVNode> rootModulesNodes = new LList<ISVNode>();

			// Every element is type-checked before anything is removed. An unsupported element
			// therefore throws with the project unchanged.
			foreach (IPSNode node in nodes)
			{
				if (!(node is ExistingPSNode))
					throw new ArgumentException("One element is of unknown type or not existing any more.");

				ISVNode svNode = ((ExistingPSNode)node).GetSVNode();
				if (svNode.StructuredView.StructuredViewGuid == GUID_SVDEVICES)
					rootDevicesNodes.Add(svNode);
				else if (svNode.StructuredView.StructuredViewGuid == GUID_SVPOUS)
					rootPousNodes.Add(svNode);
				else if (svNode.StructuredView.StructuredViewGuid == GUID_SVMODULES)
					rootModulesNodes.Add(svNode);
			}

			try
			{
				//More than one item to remove => group all those deletions into one transaction.
				if ((rootPousNodes.Count > 0 ? 1 : 0) +
					 (rootDevicesNodes.Count > 0 ? 1 : 0) +
					 (rootModulesNodes.Count > 0 ? 1 : 0) > 1)
				{
					APEnvironment.ObjectMgr.GetUndoManager(ProjectHandle).BeginCompoundAction(String.Empty);
				}

				if (rootPousNodes.Count > 0)
				{
					IStructuredView view =
						APEnvironment.ObjectMgr.GetStructuredView(ProjectHandle, GUID_SVPOUS);
					view.Remove(rootPousNodes.ToArray());
				}

				if (rootDevicesNodes.Count > 0)
				{
					IStructuredView view =
						APEnvironment.ObjectMgr.GetStructuredView(ProjectHandle, GUID_SVDEVICES);
					view.Remove(rootDevicesNodes.ToArray());
				}

				if (rootModulesNodes.Count > 0)
				{
					IStructuredView view =
						APEnvironment.ObjectMgr.GetStructuredView(ProjectHandle, GUID_SVMODULES);
					view.Remove(rootModulesNodes.ToArray());
				}
			}
			finally
			{
				if ((rootPousNodes.Count > 0 ? 1 : 0) +
					 (rootDevicesNodes.Count > 0 ? 1 : 0) +
					 (rootModulesNodes.Count > 0 ? 1 : 0) > 1)
				{
					APEnvironment.ObjectMgr.GetUndoManager(ProjectHandle).EndCompoundAction();
				}
			}
		}
	}

	public void CopyToStream(IPSNode[] nodes, Stream stream, bool bRecursive)
	{
		CopyToStream(nodes, stream, GUID_BINARYARCHIVEWRITER, bRecursive, null);
	}

	public void CopyToStream(IPSNode[] nodes, Stream stream, Guid archiveWriterGuid,
		bool bRecursive, EventHandler<PSNodeEventArgs> progressHandler)
	{
		Profile profile = APEnvironment.Profile;
		string stProfileName = APEnvironment.ProfileName;
		CopyToStream(nodes, stream, archiveWriterGuid, profile, stProfileName, bRecursive,
			progressHandler, null);
	}

	/// <summary>
	/// This method is called from the project to implement IProject.Copy().
	/// </summary>
	public void CopyToStream(IPSNode[] nodes, Stream stream,
		Guid archiveWriterGuid, Profile profile, string stProfileName, bool bRecursive,
		EventHandler<PSNodeEventArgs> progressHandler, IArchiveReporter archiveReporter)
	{
		if (nodes == null)
			throw new ArgumentNullException("nodes");

		LList<IPSNode> nodesToCopy = new LList<IPSNode>();
		LHashSet<Guid> guidsToCopy = new LHashSet<Guid>();
		LHashSet<Guid> nonRootGuidsToCopy = new LHashSet<Guid>();

		// Nodes are collected before interception, and interception may add guids. Those added
		// nodes are appended in a second, non-recursive pass, so their children are not copied.
		AddNodesToCopy(nodes, bRecursive, nodesToCopy, guidsToCopy, nonRootGuidsToCopy);

		IPSNode[] newNodes;
		ApplyInterception(nodesToCopy, out newNodes);

		AddNodesToCopy(newNodes, false, nodesToCopy, guidsToCopy, nonRootGuidsToCopy);

		ObjectStream objectStream = new ObjectStream(profile, stProfileName);
		foreach (IPSNode node in nodesToCopy)
		{
			//Raise IObjectManager2.ObjectExporting
			var ea = new ObjectCancelEventArgs(node.ProjectHandle, node.ObjectGuid, node.Index);
			APEnvironment.ObjectMgr.RaiseObjectExporting(this, ea);
			// A listener's exception aborts the whole copy. Nothing reaches the stream, because it
			// is written only after every entry is added.
			if (ea.Exception != null)
				throw ea.Exception;

			//Copy the object "content" if not "only" a reference.
			bool bIsRoot = !nonRootGuidsToCopy.Contains(node.ObjectGuid);

			Guid parentGuid = (node.ParentNode != null ? node.ParentNode.ObjectGuid : Guid.Empty);
			IMetaObject metaObject = APEnvironment.ObjectMgr.GetObjectToRead(
				node.ProjectHandle, node.ObjectGuid);
			ObjectStreamEntry entry = new ObjectStreamEntry(bIsRoot, metaObject, parentGuid,
				GetPath(node));
			objectStream._AddEntry(entry);

			//Notify the caller that this object is being exported.
			if (progressHandler != null)
				progressHandler(this, new PSNodeEventArgs(node));

			//IObjectManager2.ObjectExported
			APEnvironment.ObjectMgr.RaiseObjectExported(this,
				new ObjectEventArgs(node.ProjectHandle, node.ObjectGuid, node.Index));
		}

		objectStream.Write(stream, archiveWriterGuid, archiveReporter);
	}

	/// <summary>
	/// Depth-first pre-order through an explicit stack. Pushing in reverse makes the first sorted
	/// entry pop first. A guid already in guidsToCopy is skipped, so a node listed twice, or
	/// selected along with an ancestor, is copied once.
	/// </summary>
	private void AddNodesToCopy(IPSNode[] nodes, bool recursive,
		LList<IPSNode> nodesToCopy, LHashSet<Guid> guidsToCopy, LHashSet<Guid> nonRootGuids)
	{
		SortedPSNodeListAdapter nodelist = new SortedPSNodeListAdapter(nodes);
		LStack<IPSNode> stack = new LStack<IPSNode>();
		for (int i = nodelist.Count - 1; i >= 0; i--)
			stack.Push(nodelist[i]);
		while (stack.Count > 0)
		{
			IPSNode node = stack.Pop();
			if (guidsToCopy.Contains(node.ObjectGuid))
				continue;
			nodesToCopy.Add(node);
			guidsToCopy.Add(node.ObjectGuid);

			// A node counts as non-root when its parent is already in the copy. A selected node
			// that comes before its selected parent stays a root here, unless the parent's
			// recursion marks it later.
			if (node.ParentNode != null && guidsToCopy.Contains(node.ParentNode.ObjectGuid))
				nonRootGuids.Add(node.ObjectGuid);

			if (recursive)
			{
				SortedPSNodeListAdapter childnodes =
					new SortedPSNodeListAdapter(node.GetNodes());
				for (int i = childnodes.Count - 1; i >= 0; i--)
				{
					stack.Push(childnodes[i]);
					// Marked on push, so a child is non-root even when the pop skips it as already
					// copied.
					nonRootGuids.Add(childnodes[i].ObjectGuid);
				}
			}
		}
	}

	/// <summary>
	/// Interception listeners may delete or add guids in the list they receive. Deleted guids are
	/// dropped from nodesToCopy. Added guids that do not exist in the project are ignored, because
	/// GetNode returns null for them. The project handle of the first node stands for all nodes.
	/// </summary>
	private void ApplyInterception(LList<IPSNode> nodesToCopy, out IPSNode[] newNodes)
	{
		newNodes = new IPSNode[0];
		if (nodesToCopy == null || nodesToCopy.Count == 0)
			return;

		//Determine the project handle and remember the guids of the nodes to copy.
		int projectHandle = nodesToCopy[0].ProjectHandle;
		LList<Guid> originalGuidsToCopy = new LList<Guid>();
		foreach (IPSNode node in nodesToCopy)
			originalGuidsToCopy.Add(node.ObjectGuid);

		LList<Guid> guidsToCopy = new LList<Guid>(originalGuidsToCopy);
		ISVInterceptionProvider2 interceptionProvider = (ISVInterceptionProvider2)
			APEnvironment.ObjectMgr;

		//Ask for interception.
		//Pass null for the structured view.
		var ea = new SVNodesCopyingEventArgs(projectHandle, guidsToCopy);
		interceptionProvider.RaiseNodesCopying((IStructuredView)null, ea);

		//Remove all intercepted nodes.
		for (int i = nodesToCopy.Count - 1; i >= 0; i--)
		{
			if (!guidsToCopy.Contains(nodesToCopy[i].ObjectGuid))
				nodesToCopy.RemoveAt(i);
		}

		//Create the IPSNode objects for those nodes that were not copied before.
		LList<IPSNode> newIPSNodes = new LList<IPSNode>();
		foreach (Guid guid in guidsToCopy)
		{
			if (originalGuidsToCopy.Contains(guid))
				continue;
			AbstractPSNode node = GetNode(guid);
			if (node != null)
				newIPSNodes.Add(node);
		}
		newNodes = newIPSNodes.ToArray();
	}

	public bool CanPasteFromStream(Stream stream)
	{
		return CanPasteFromStream(stream, GUID_BINARYARCHIVEREADER);
	}

	public bool CanPasteFromStream(Stream stream, Guid archiveReaderGuid)
	{
		return ObjectStream.CanRead(stream, archiveReaderGuid);
	}

	/// <summary>
	/// Paste the objects from the stream into the project, relative to the given parent node. All
	/// paste actions get wrapped in a compound action to ensure that only one level of copied objects
	/// still remains in the project if an error occurs (and if an error occurs, an exception is
	/// thrown). If the error was already handled somewhere in the PasteEventHandler, the caller
	/// will catch and ignore the exception.
	/// </summary>
	public void PasteFromStream(Stream stream, EventHandler<PSPasteEventArgs> progressHandler,
		EventHandler<PSPasteConflictEventArgs> conflictHandler)
	{
		using (SaveCritical.Xaction())
		{
			PasteFromStream(stream, GUID_BINARYARCHIVEREADER, progressHandler, conflictHandler, null);
		}
	}

	public void PasteFromStream(Stream stream, Guid archiveReaderGuid,
		EventHandler<PSPasteEventArgs> progressHandler,
		EventHandler<PSPasteConflictEventArgs> conflictHandler,
		EventHandler<PSPasteSkipEventArgs> skipHandler)
	{
		using (SaveCritical.Xaction())
		{
			PasteFromStream(stream, archiveReaderGuid, progressHandler, conflictHandler, skipHandler,
				PasteFolderHandling.Move);
		}
	}

	/// <summary>
	/// Paste the objects from the stream into the project, relative to the given parent node. All
	/// paste actions get wrapped in a compound action to ensure that only one level of copied objects
	/// still remains in the project if an error occurs (and if an error occurs, an exception is
	/// thrown). If the error was already handled somewhere in the PasteEventHandler, the caller
	/// will catch and ignore the exception.
	/// </summary>
	public void PasteFromStream(Stream stream, Guid archiveReaderGuid,
		EventHandler<PSPasteEventArgs> progressHandler,
		EventHandler<PSPasteConflictEventArgs> conflictHandler,
		EventHandler<PSPasteSkipEventArgs> skipHandler,
		PasteFolderHandling pasteFolderHandling)
	{
		using (SaveCritical.Xaction())
		{
			IPSObjectStream objectStream = new ObjectStream();
			objectStream.Read(stream, archiveReaderGuid);

			PasteFromStream(objectStream, progressHandler, conflictHandler,
				skipHandler, pasteFolderHandling);
		}
	}

	public event EventHandler<PSStartEventArgs> ChangeStarted;
	public event EventHandler<PSStartEventArgs> TransactionStarted;
	public event EventHandler<PSChangedEventArgs> Changed;
	public event EventHandler<PSChangedEventArgs> TransactionCompleted;
	public event EventHandler<PSQueryRollbackEventArgs> QueryRollback;
	public event EventHandler<PSAbortEventArgs> TransactionAborted;

	#endregion

	#region Internal methods

	/// <summary>
	/// Determines the StructuredView instance to which belongs
	/// the object specified by 'objectGuid'.
	/// </summary>
	/// <param name="objectGuid">An object's guid.</param>
	/// <returns>An instance of the StructuredView that holds that object.</returns>
	internal StructuredView GetStructuredView(Guid objectGuid)
	{
		//0001631: Der Anwender muss eigene Structured views als Wurzeln anlegen koennen.
		//It must be possible for the operator to create his own structured view "roots".
		var engineCustomization = ((IEngine3)APEnvironment.Engine).OEMCustomization;
		if(engineCustomization.HasValue("ObjectManager","StructuredViewCallback"))
		{
			Func<int, Guid, Guid> func = engineCustomization.GetValue("ObjectManager", "StructuredViewCallback") as Func<int, Guid, Guid>;
			Guid structuredViewGuid = func?.Invoke(ProjectHandle, objectGuid) ?? Guid.Empty;

			if (structuredViewGuid != Guid.Empty)
			{
				return (StructuredView)APEnvironment.ObjectMgr.GetStructuredView(
																				ProjectHandle, structuredViewGuid);
			}
		}

		//determine the object's root
		//first: the object to validate
		IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(
			ProjectHandle, objectGuid);

		//loop until re-root object was found or end is reached
		while (stub.ParentObjectGuid != Guid.Empty &&
			!Typeof.IFolderObject.IsAssignableFrom(stub.ObjectType))
		{
			stub = APEnvironment.ObjectMgr.GetMetaObjectStub(ProjectHandle, stub.ParentObjectGuid);
		}

		//maybe re-root object hosts a users's structured view
		if (Typeof.IFolderObject.IsAssignableFrom(stub.ObjectType))
		{
			IFolderObject folderObj =
				APEnvironment.ObjectMgr.GetObjectToRead(stub.ProjectHandle,
				stub.ObjectGuid).Object as IFolderObject;
			// When the folder's object cannot be read as IFolderObject, resolution falls back to
			// the stub's type below.
			if (folderObj != null)
				return (StructuredView)APEnvironment.ObjectMgr.GetStructuredView(ProjectHandle,
					folderObj.StructuredViewGuid);
		}

		//obejct in the expected way belongs to one of the BuiltIn structured view
		return GetStructuredView(stub.ObjectType);
	}

	/// <summary>
	/// Returns the item with the specified guid, or null if we don't have such item yet.
	/// </summary>
	/// <param name="objectGuid"></param>
	/// <returns></returns>
	internal AbstractPSNode GetNode(Guid objectGuid)
	{
		AbstractPSNode node;

		_allNodes.TryGetValue(objectGuid, out node);
		if (node != null)
		{
			//If the node is not removed, return it.
			//If the node is "removed", check if the object was un-removed by
			//the undo process and create an ExistingPSNode for it if that's the case
			if (node.IsRemoved && APEnvironment.ObjectMgr.ExistsObject(ProjectHandle, objectGuid))
			{
				node = new ExistingPSNode(this, objectGuid);
				_allNodes[objectGuid] = node;
			}

			return node;
		}

		//The node doesn't exist => check if the object exists in the project.
		if (!APEnvironment.ObjectMgr.ExistsObject(ProjectHandle, objectGuid))
			return null;

		//Create the ExistingPSNode.

		node = new ExistingPSNode(this, objectGuid);
		_allNodes[objectGuid] = node;

		return node;
	}

	internal StructuredView GetStructuredView(Type objectType)
	{
		Guid structuredViewGuid =
			APEnvironment.StructuredViewDeterminator.
			GetStructuredViewGuidForRootObjectType(objectType);

		return (StructuredView)APEnvironment.ObjectMgr.GetStructuredView(
			ProjectHandle, structuredViewGuid);
	}

	/// <summary>
	/// Ancestor names from the top down, without the node itself. Example: a node under A, which is
	/// under B at top level, yields ["B","A"]. A top-level node yields an empty array.
	/// </summary>
	private static string[] GetPath(IPSNode node)
	{
		Debug.Assert(node != null);
		LList<string> pathElem = new LList<string>();
		for (IPSNode tmpNode = node.ParentNode; tmpNode != null; tmpNode = tmpNode.ParentNode)
			pathElem.Insert(0, tmpNode.GetName(true));
		return pathElem.ToArray();
	}

	/// <summary>
	/// ChangeStarted and TransactionStarted fire only when their queue goes from empty to one
	/// entry. _pendingChanges is emptied on every flush, so ChangeStarted can fire several times
	/// before one TransactionStarted cycle ends.
	/// </summary>
	private void AddPendingChange(IPSChange change, int nEventIndex)
	{
		PSChangePlusEventIndex changePlusEventIndex = new PSChangePlusEventIndex(change, nEventIndex);

		_pendingChanges.Add(changePlusEventIndex);
		if (_pendingChanges.Count == 1 && ChangeStarted != null)
		{
			ChangeStarted(this,
				new PSStartEventArgs2(ProjectHandle, _project.TransactionContext));
		}

		_pendingChanges2.Add(changePlusEventIndex);
		if (_pendingChanges2.Count == 1 && TransactionStarted != null)
		{
			TransactionStarted(this,
				new PSStartEventArgs2(ProjectHandle, _project.TransactionContext));
		}

		IUndoManager undoManager = APEnvironment.ObjectMgr.GetUndoManager(ProjectHandle);

		//If we are not within a compound action and we are not running an Undo() or Redo()
		//operation, cause all pending changes to be notified
		//immediately.
		if (!undoManager.InCompoundAction && !undoManager.InUndo && !undoManager.InRedo)
			RaisePendingChanges(true);
	}

	/// <summary>
	/// The order matters. Changed is raised first, then the transaction queue is offered to
	/// QueryRollback. After a rollback the undo runs first and stored contents are restored
	/// afterwards. Either way any stored contents are released before TransactionCompleted or
	/// TransactionAborted is raised. Cached RemovedPSNodes are dropped last.
	/// </summary>
	private void RaisePendingChanges(bool bTriggerPendingChanges2)
	{
		ResetPendingRemovals();

		IPSChange[] changes = ConsolidateAndClearPendingChanges(_pendingChanges);
		if (changes.Length != 0 && Changed != null)
		{
			Changed(this,
				new PSChangedEventArgs3(ProjectHandle, changes, _project.TransactionContext));
		}

		if (bTriggerPendingChanges2)
		{
			IPSChange[] changes2 = ConsolidateAndClearPendingChanges(_pendingChanges2);
			if (changes2.Length != 0)
			{
				PSChangedEventArgs2 ea = new PSChangedEventArgs3(ProjectHandle, changes2, _project.TransactionContext);

				PSQueryRollbackEventArgs queryRollbackEa = new PSQueryRollbackEventArgs(ea);
				if (QueryRollback != null)
				{
					QueryRollback(this, queryRollbackEa);
					if (queryRollbackEa.Rollback)
					{
						try
						{
							_project.UndoManager.Undo();
						}
						catch
						{
							//If a compound action containing an undo stop is aborted, an exception is thrown.
							//NOP
						}

						if (_transactionObjectData != null)
						{
							try
							{
								// While set, HandleObjectModified ignores incoming modifications,
								// so restoring contents does not queue new Modify changes into the
								// transaction being rolled back. The finally clears the flag even
								// if RestoreAll throws.
								_bDuringContentRollback = true;
								_transactionObjectData.RestoreAll();
								_transactionObjectData = null;
							}
							finally
							{
								_bDuringContentRollback = false;
							}
						}

						// Replacing the arguments with an empty change list is what turns the
						// outcome into TransactionAborted instead of TransactionCompleted. Without
						// a rollback, changes2 is non-empty here, so TransactionAborted is raised
						// only after a rollback.
						ea = new PSChangedEventArgs3(ProjectHandle, new IPSChange[0], _project.TransactionContext);
					}
				}

				//Release objects that were stored within the transaction.
				if (_transactionObjectData != null)
				{
					_transactionObjectData.CommitAll();
					_transactionObjectData = null;
				}

				if (TransactionCompleted != null && ea.Changes.Length != 0)
					TransactionCompleted(this, ea);
				if (TransactionAborted != null && ea.Changes.Length == 0)
					TransactionAborted(this, new PSAbortEventArgs(_project.Handle, queryRollbackEa.Rollback));

				//Remove nodes that were removed during the just finished transaction and that aren't
				//displayed any more because of the transaction abort.
				LList<Guid> removedGuids = new LList<Guid>();
				// Guids are collected first and removed in a second loop, so _allNodes is not
				// changed while it is being enumerated.
				foreach (KeyValuePair<Guid, AbstractPSNode> pair in _allNodes)
				{
					if (pair.Value is RemovedPSNode)
						removedGuids.Add(pair.Key);
				}
				foreach (Guid guid in removedGuids)
				{
					_allNodes.Remove(guid);
				}
			}
		}
	}

	/// <summary>
	/// Reset the RemovalIsPending flag on RemovedPSNodes. This is especially necessary if undo is
	/// active and in such case for the undo process.
	/// </summary>
	private void ResetPendingRemovals()
	{
		foreach (AbstractPSNode node in _allNodes.Values)
		{
			if (node is RemovedPSNode)
				((RemovedPSNode)node).RemovalIsPending = false;
		}
	}

	/// <summary>
	/// Last chance to consolidate pending changes. Note that due to the undo concept,
	/// new events cannot simply change their previous position, they can only change directly
	/// local related events. This is the reason that this method doesn't reduce to the
	/// minimum set necessary to keep uniqueness.
	/// </summary>
	private static IPSChange[] ConsolidateAndClearPendingChanges(LList<PSChangePlusEventIndex> pendingChanges)
	{
		// In the 'FastRemoveNoUndo' optimization one tries to find an
		// alternative parent node for attached children.With  a
		// list-oriented structure like OwnedItem the alternative parent
		// node can have a higher filter index than the child. The
		// unwanted effect then can result when undo transactions are
		// canceled: A rollback is performed which may lead to a
		// repositioned locatiion.
		bool bNoRepositioningAfterAbortedUndoTransaction =
			(((IEngine3)APEnvironment.Engine).OEMCustomization.HasValue("ObjectManager", "FastRemoveNoUndo") &&
			((IEngine3)APEnvironment.Engine).OEMCustomization.GetBoolValue("ObjectManager", "FastRemoveNoUndo"));

		//Sort the changes into their original(=chronological) order to make sure
		//the consolidation algorithm always sees them in the same order, even
		//though we use an unstable sort algorithm for sorting.
		//We want to keep the chronological order when the nodes are notified.
		pendingChanges.Sort(
			delegate(PSChangePlusEventIndex change0, PSChangePlusEventIndex change1)
			{
				return (change0.EventIndex - change1.EventIndex);
			});

		//Merge some changes that originally belong together and are redundant (can't happen any more?).
		LList<IPSChange> consolidatedChanges = new LList<IPSChange>();
		foreach (PSChangePlusEventIndex element in pendingChanges)
		{
			PSChangeAction changeAction = element.Change.Action;
			switch (changeAction)
			{
				case PSChangeAction.Rename:
					bool bMerged = false;

					//Preferrably, consolidate events at most locally related.
					//This ensures that the undo manager recognizes them as belonging together,
					//necessary when compound action aborts were done after the rename => requery
					//Pass tests with "rebuild all" not always successful.
					for (int i = consolidatedChanges.Count - 1; i >= 0; i--)
					{
						if (consolidatedChanges[i].Action == PSChangeAction.Rename &&
							Object.Equals(consolidatedChanges[i].AffectedNode, element.Change.AffectedNode))
						{
							// The first old name is kept with the newest new name. Example:
							// renames A to B and then B to C become one rename from A to C.
							consolidatedChanges[i] = new PSRename(element.Change.AffectedNode,
							((IPSRename)consolidatedChanges[i]).OldName, ((IPSRename)element.Change).NewName);
							bMerged = true;
							break;
						}
					}

					//Usually this never happens...
					if (!bMerged)
						consolidatedChanges.Add(element.Change);

					break;

				case PSChangeAction.Add:
					// A later Add supersedes every earlier change queued for the same node,
					// whatever its action.
					for (int i = consolidatedChanges.Count - 1; i >= 0; i--)
					{
						if (Object.Equals(consolidatedChanges[i].AffectedNode, element.Change.AffectedNode))
							consolidatedChanges.RemoveAt(i);
					}

					consolidatedChanges.Add(element.Change);
					break;

				case PSChangeAction.Modify:
					bool bMerged1 = false;
					for (int i = consolidatedChanges.Count - 1; i >= 0; i--)
					{
						if (consolidatedChanges[i].Action == PSChangeAction.Modify &&
							Object.Equals(consolidatedChanges[i].AffectedNode, element.Change.AffectedNode))
						{
							// Replace the earlier Modify with this newer one.
							consolidatedChanges[i] = element.Change;

							bMerged1 = true;
							break;
						}
					}
					if (!bMerged1)
						consolidatedChanges.Add(element.Change);

					break;

				case PSChangeAction.Move:
					bool bMerged2 = false;
					for (int i = consolidatedChanges.Count - 1; i >= 0; i--)
					{
						if (consolidatedChanges[i].Action == PSChangeAction.Move &&
							Object.Equals(consolidatedChanges[i].AffectedNode, element.Change.AffectedNode))
						{
							// Keeps the old parent and index of the first move and the new parent
							// and index of the latest one, so two moves collapse into one.
							consolidatedChanges[i] = new PSMove(element.Change.AffectedNode,
								((IPSMove)consolidatedChanges[i]).OldParentNode, ((IPSMove)consolidatedChanges[i]).OldIndex,
								((IPSMove)element.Change).NewParentNode, ((IPSMove)element.Change).NewIndex);
							bMerged2 = true;
							break;
						}
					}
					if (!bMerged2)
						consolidatedChanges.Add(element.Change);
					break;

				case PSChangeAction.Remove:
					bool bMerged3 = false;
					for (int i = consolidatedChanges.Count - 1; i >= 0; i--)
					{
						// Only an earlier Add for the same node is merged into a Remove. The pair
						// becomes a single PSMove built from the nodes' parents and indices. The
						// added node's object is gone by now, so its place is read from the removed
						// node, which keeps the place it was removed from.
						if (consolidatedChanges[i].Action == PSChangeAction.Add &&
							Object.Equals(consolidatedChanges[i].AffectedNode, element.Change.AffectedNode))
						{
							consolidatedChanges[i] =
								new PSMove(element.Change.AffectedNode,
								element.Change.AffectedNode.ParentNode,
									element.Change.AffectedNode.Index,
									element.Change.AffectedNode.ParentNode,
									element.Change.AffectedNode.Index);
							bMerged3 = true;
							break;
						}
					}
					if (!bMerged3)
						consolidatedChanges.Add(element.Change);
					break;

				default:
					consolidatedChanges.Add(element.Change);
					break;
			}
		}


		//Process all events in their original order and discard events that need not
		//be sent because another event implies them.
		//For example, when a folder with sub objects is removed, the PS changes nevertheless
		//contain events for each sub object. Therefore, some adornment events are implied by others
		//an can be discarded.
		LList<IPSChange> finalChanges = new LList<IPSChange>();

		LDictionary<IPSNode, IPSNode> parentNodeCache = new LDictionary<IPSNode, IPSNode>();
		foreach (IPSChange element in consolidatedChanges)
		{
			PSChangeAction changeAction = element.Action;

			if (changeAction == PSChangeAction.Add ||
				changeAction == PSChangeAction.Remove ||
				changeAction == PSChangeAction.Move)
			{
				bool bKeep = true;

				// With FastRemoveNoUndo set, this pass is skipped and every Add, Remove and Move
				// is kept. Implied child changes are then not dropped.
				if (!bNoRepositioningAfterAbortedUndoTransaction)
				{
					for (int i = finalChanges.Count - 1; i >= 0; i--)
					{
						if (finalChanges[i].Action == changeAction)
						{
							// A change is dropped when a change of the same action on an ancestor
							// is already queued. An already queued change on a descendant is
							// removed when the ancestor's change comes later. Example:
							// Remove(folder F) and Remove(child C) leave only Remove(F), in either
							// order.
							if (IsParentNode(finalChanges[i].AffectedNode, element.AffectedNode, parentNodeCache))
							{
								//finalChanges[i] is a parent of 'element', don't add 'element' because
								//it is already implied by finalChanges[i].
								bKeep = false;
							}
							else if (IsParentNode(element.AffectedNode, finalChanges[i].AffectedNode, parentNodeCache))
							{
								//'element' is a parent of finalChanges[i], remove finalChanges[i]
								//because it is already implied by 'element'.
								finalChanges.RemoveAt(i);
							}
						}
					}
				}

				if (bKeep)
					finalChanges.Add(element);
			}
			else
			{
				//Notify all other changes.
				finalChanges.Add(element);
			}
		}

		//Empty the queue already here, not when this method exits, because
		//the event might cause reentrance, for example because the caller
		//post update calls and changes get removed in this call, thus causes a new
		//RaisePendingChanges to be called and we have the same changes again.
		pendingChanges.Clear();

		return finalChanges.ToArray();
	}

	/// <summary>
	/// Returns true if parentNode is a parent of childNode. Also returns false
	/// if childNode or parentNode is null.
	/// </summary>
	/// <param name="parentNode">The parent node to test.</param>
	/// <param name="childNode">The child node to test.</param>
	/// <param name="parentNodeCache">
	/// A helper cache for all processed child nodes together with
	/// their parent nodes. The parent nodes (the values in the cache)
	/// can also be null if the child node is at the top-level.
	/// </param>
	private static bool IsParentNode(IPSNode parentNode, IPSNode childNode,
		IDictionary<IPSNode, IPSNode> parentNodeCache)
	{
		if (parentNode == null)
			return false; //A top-level node has no parent.

		if (childNode == null)
			return false;

		//Don't call childNode.ParentNode several times during the loop below
		//because these IPSNode objects are new instances each time the getter is called.
		IPSNode cachedParentNode;
		if (!parentNodeCache.TryGetValue(childNode, out cachedParentNode))
		{
			cachedParentNode = childNode.ParentNode;
			parentNodeCache[childNode] = cachedParentNode;
		}
		childNode = cachedParentNode;

		while (childNode != null)
		{
			if (Object.Equals(parentNode, childNode))
				return true;

			//Avoid calling childNode.ParentNode several times because each
			//time we get a new IPSNode object.
			if (!parentNodeCache.TryGetValue(childNode, out cachedParentNode))
			{
				cachedParentNode = childNode.ParentNode;
				parentNodeCache[childNode] = cachedParentNode;
			}
			childNode = cachedParentNode;
		}
		return false;
	}

	#endregion

	#region Object manager event handling methods

	internal void HandleObjectRenamed(ObjectRenamedEventArgs e, int nEventIndex)
	{
		if (ProjectHandle != e.ProjectHandle)
			return;

		IPSNode node = GetNode(e.ObjectGuid);
		AddPendingChange(new PSRename(node, e.OldName, e.NewName), nEventIndex);
	}

	internal void HandleObjectRemoved(ObjectRemovedEventArgs e, int nEventIndex)
	{
		if (ProjectHandle != e.MetaObject.ProjectHandle)
			return;

		//Mark the node as one that has been removed.
		RemovedPSNode node = GetNode(e.MetaObject.ObjectGuid) as RemovedPSNode;
		Debug.Assert(node != null);
		node.RemovalIsPending = false;

		//Pass the removed object to the listeners.
		//They may want to know the IConnector descriptor of the object.
		AddPendingChange(new PSRemove(node, e.MetaObject.Object), nEventIndex);
	}

	/// <summary>
	/// Runs before HandleObjectRemoved for the same object. The ExistingPSNode is replaced by a
	/// RemovedPSNode, created with true as its pending flag, so lookups during the removal still
	/// find a node.
	/// </summary>
	internal void HandleObjectRemoving2(ObjectRemovingEventArgs e, int nEventIndex)
	{
		if (ProjectHandle != e.ProjectHandle)
			return;

		AbstractPSNode node = GetNode(e.ObjectGuid);

		if (node is ExistingPSNode)
		{
			//Mark the node as one that is not displayed in the tree any more,
			//but is still "alive" and can be resurrected by undo.
			node = new RemovedPSNode(this, (ExistingPSNode)node, true);
			_allNodes[e.ObjectGuid] = node;
		}
	}

	internal void HandleObjectPropertyModified(ObjectPropertyEventArgs e, int nEventIndex)
	{
		if (ProjectHandle != e.ProjectHandle)
			return;

		IPSNode node = GetNode(e.ObjectGuid);
		AddPendingChange(new PSModify(node, null), nEventIndex);
	}

	internal void HandleObjectModified(ObjectModifiedEventArgs e, int nEventIndex)
	{
		if (ProjectHandle != e.ProjectHandle)
			return;

		if (_bDuringContentRollback)
			return;

		IPSNode node = GetNode(e.ObjectGuid);

		AddPendingChange(new PSModify(node, e.Editor), nEventIndex);
	}

	/// <summary>
	/// The transaction object data is created lazily, on the first modification request of a
	/// transaction. Every requested object's content is stored so RaisePendingChanges can restore
	/// it on rollback or commit it otherwise.
	/// </summary>
	internal void HandleObjectModificationRequested(ObjectCancelEventArgs e)
	{
		if (ProjectHandle != e.ProjectHandle)
			return;

		//Create an instance of the ObjectData class, but only if the user
		//really modifies an object.
		//See also RaisePendingChanges.
		if (_transactionObjectData == null)
			_transactionObjectData = _project.CreateTransactionObjectData();

		_transactionObjectData.Store(e.ObjectGuid);
	}

	internal void HandleObjectMoved(ObjectMovedEventArgs e, int nEventIndex)
	{
		if (ProjectHandle != e.ProjectHandle)
			return;

		IPSNode node = GetNode(e.ObjectGuid);
		IPSNode oldParentNode = GetNode(e.OldParentObjectGuid);
		IPSNode newParentNode = GetNode(e.NewParentObjectGuid);
		AddPendingChange(new PSMove(node, oldParentNode, e.OldIndex,
			newParentNode, e.NewIndex), nEventIndex);
	}

	internal void HandleObjectAdded(ObjectEventArgs e, int nEventIndex)
	{
		if (ProjectHandle != e.ProjectHandle)
			return;

		AbstractPSNode node = GetNode(e.ObjectGuid);

		//It may happen that the IPSNode returned by GetNode() points to a IPSNode
		//that has been removed earlier. Then we must obtain a fresh instances of the
		//IPSNode , because from now the object is back in the project again.
		if (node is RemovedPSNode)
		{
			node = new ExistingPSNode(this, e.ObjectGuid);
			_allNodes[e.ObjectGuid] = node;
		}

		IPastedObject pastedObject = null;
		if (e is ObjectAddedEventArgs)
			pastedObject = ((ObjectAddedEventArgs)e).PastedObject;

		AddPendingChange(new PSAdd(node, pastedObject), nEventIndex);
	}

	/// <summary>
	/// Undo, redo and the end of a compound action flush both queues. After EndCompoundAction,
	/// HandleUndoMgrAfterEndCompoundAction flushes only the Changed queue.
	/// </summary>
	internal void HandleUndoMgrActionUndone(UndoEventArgs e)
	{
		RaisePendingChanges(true);
	}

	internal void HandleUndoMgrActionRedone(UndoEventArgs e)
	{
		RaisePendingChanges(true);
	}

	internal void HandleUndoMgrAfterEndCompoundAction(EventArgs e)
	{
		RaisePendingChanges(false);
	}

	internal void HandleUndoMgrAfterEndCompoundAction2(EventArgs e)
	{
		RaisePendingChanges(true);
	}

	#endregion

	#region IProjectStructure2 Members

	public IVirtualPSRoot<TVirtualPSNode> CreateVirtualPSRoot<TVirtualPSNode>(IPSNode parent,
		TVirtualPSNode node)
		where TVirtualPSNode : IVirtualPSNode
	{
		return new AdditionRoot<TVirtualPSNode>(parent, node);
	}

	public IVirtualPSNode CreateVirtualPSNode(Guid objectGuid, Type objectType, string stName,
		IEnumerable<IVirtualPSNode> childNodes, IObject obj, IObjectProperty[] properties)
	{
		return new VirtualPSNode(objectGuid, objectType, stName, childNodes, obj, properties);
	}

	#endregion

	#region IProjectStructure3 Members

	public IPSObjectStream CreateObjectStream()
	{
		return new ObjectStream();
	}

	public bool CanPasteFromStream(IPSObjectStream objectStream)
	{
		// Always true for an already read object stream. The type check happens in
		// PasteFromStream.
		return true;
	}

	public void PasteFromStream(IPSObjectStream objectStream,
		EventHandler<PSPasteEventArgs> progressHandler,
		EventHandler<PSPasteConflictEventArgs> conflictHandler,
		EventHandler<PSPasteSkipEventArgs> skipHandler)
	{
		using (SaveCritical.Xaction())
		{
			PasteFromStream(objectStream, progressHandler, conflictHandler, skipHandler,
				PasteFolderHandling.Move);
		}
	}

	public void PasteFromStream(IPSObjectStream objectStream,
		EventHandler<PSPasteEventArgs> progressHandler,
		EventHandler<PSPasteConflictEventArgs> conflictHandler,
		EventHandler<PSPasteSkipEventArgs> skipHandler,
		PasteFolderHandling pasteFolderHandling)
	{
		using (SaveCritical.Xaction())
		{
			if (!(objectStream is ObjectStream))
				throw new ArgumentNullException("objectStream");

			ObjectStream pouStream = new ObjectStream();
			ObjectStream deviceStream = new ObjectStream();
			ObjectStream moduleStream = new ObjectStream();
			ObjectStream currentStream = null;

			// An entry is routed to the view of the last root entry seen before it, so children
			// follow their root. Entries before the first root, or after a root of another view,
			// are not pasted.
			for (int i = 0; i < ((ObjectStream)objectStream).EntryCount; i++)
			{
				ObjectStreamEntry elem = ((ObjectStream)objectStream)._GetEntry(i);
				if (elem.IsRoot)
				{
					Type elementType = elem.Object.GetType();
					StructuredView view = GetStructuredView(elementType);
					if (view.StructuredViewGuid == GUID_SVDEVICES)
						currentStream = deviceStream;
					else if (view.StructuredViewGuid == GUID_SVPOUS)
						currentStream = pouStream;
					else if (view.StructuredViewGuid == GUID_SVMODULES)
						currentStream = moduleStream;
					else
						currentStream = null;
				}
				if (currentStream != null)
					currentStream._AddEntry(elem);
			}

			int nEntrySetsToPaste =
				(pouStream.EntryCount > 0 ? 1 : 0) +
				(deviceStream.EntryCount > 0 ? 1 : 0) +
				(moduleStream.EntryCount > 0 ? 1 : 0);

			try
			{
				//More than one entry set to paste? Group all those additions into one transaction.
				if (nEntrySetsToPaste > 1)
					APEnvironment.ObjectMgr.GetUndoManager(ProjectHandle).BeginCompoundAction(String.Empty);

				PasteEventHandlerWrapper progressHandlerWrapper =
					new PasteEventHandlerWrapper(this, progressHandler);

				PasteConflictEventHandlerWrapper conflictHandlerWrapper =
					new PasteConflictEventHandlerWrapper(this, conflictHandler);

				PasteSkipEventHandlerWrapper skipHandlerWrapper =
					new PasteSkipEventHandlerWrapper(this, skipHandler);

				// Views are pasted in a fixed order, POUs, then devices, then modules, regardless
				// of their order in the stream.
				Paste(GUID_SVPOUS, pouStream, progressHandlerWrapper, conflictHandlerWrapper,
					skipHandlerWrapper, pasteFolderHandling);

				Paste(GUID_SVDEVICES, deviceStream, progressHandlerWrapper, conflictHandlerWrapper,
					skipHandlerWrapper, pasteFolderHandling);

				Paste(GUID_SVMODULES, moduleStream, progressHandlerWrapper, conflictHandlerWrapper,
					skipHandlerWrapper, pasteFolderHandling);
			}
			finally
			{
				if (nEntrySetsToPaste > 1)
					APEnvironment.ObjectMgr.GetUndoManager(ProjectHandle).EndCompoundAction();
			}
		}
	}

	private void Paste(Guid structuredViewGuid, ObjectStream objectStream,
		PasteEventHandlerWrapper progressHandlerWrapper,
		PasteConflictEventHandlerWrapper conflictHandlerWrapper,
		PasteSkipEventHandlerWrapper skipHandlerWrapper,
		PasteFolderHandling pasteFolderHandling)
	{
		// An empty set, or a view that is not a StructuredView, is skipped silently.
		if (objectStream.EntryCount == 0)
			return;

		StructuredView structuredView =
			APEnvironment.ObjectMgr.GetStructuredView(ProjectHandle, structuredViewGuid)
			as StructuredView;

		if (structuredView == null)
			return;

		PasteOperation operation = new PasteOperation(structuredView, objectStream, null,
			new StructuredViewPasteNodeEventHandler(progressHandlerWrapper.Call),
			new StructuredViewPasteConflictEventHandler(conflictHandlerWrapper.Call),
			new StructuredViewPasteSkipEventHandler(skipHandlerWrapper.Call),
			pasteFolderHandling);
		operation.Execute();
	}

	#endregion

	#region Structured view guids

	private static readonly Guid GUID_BINARYARCHIVEWRITER = new Guid("{09F6E846-4A4C-42b7-A18A-FC6B591081D8}");
	private static readonly Guid GUID_BINARYARCHIVEREADER = new Guid("{FC219EFA-AD09-425e-9F61-DD7D291245D0}");
	private static readonly Guid GUID_SVPOUS = new Guid("{21AF5390-2942-461a-BF89-951AAF6999F1}");
	private static readonly Guid GUID_SVDEVICES = new Guid("{D9B2B2CC-EA99-4c3b-AA42-1E5C49E65B84}");
	private static readonly Guid GUID_SVMODULES = new Guid("{1B602951-1910-457d-B59E-5453FF202F68}");

	#endregion
}

}
