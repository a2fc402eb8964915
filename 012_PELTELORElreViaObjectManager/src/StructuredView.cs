using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// One folder tree of a project. An object belongs to the view of its root object; its node sits
	/// below the folder its SVFoldersProperty names for this view, otherwise below its parent object.
	/// The tree is rebuilt from the project whenever objects are added, removed or moved.
	/// </summary>
	public class StructuredView : SVNodeContainer, IStructuredView
	{
		private readonly int _nProjectHandle;
		private readonly LDictionary<Guid, SVNode> _nodes = new LDictionary<Guid, SVNode>();

		internal StructuredView(Guid structuredViewGuid, int nProjectHandle)
		{
			StructuredViewGuid = structuredViewGuid;
			_nProjectHandle = nProjectHandle;
			SV = this;
		}

		public Guid StructuredViewGuid { get; private set; }

		public int ProjectHandle => _nProjectHandle;

		public ISVNode GetNode(Guid objectGuid)
		{
			SVNode node;
			_nodes.TryGetValue(objectGuid, out node);
			return node;
		}

		internal ISVNode GetOrCreateNode(Guid objectGuid)
		{
			SVNode node;
			if (!_nodes.TryGetValue(objectGuid, out node))
			{
				node = new SVNode(this, objectGuid);
				_nodes[objectGuid] = node;
			}
			return node;
		}

		internal void Rebuild()
		{
			_nodes.Clear();
			ClearNodes();
			ObjectManager om = APEnvironment.ObjectMgr;
			LList<Guid> members = new LList<Guid>(om.GetAllObjects(_nProjectHandle).Where(g => GetViewOf(g) == StructuredViewGuid));
			foreach (Guid guid in members)
				GetOrCreateNode(guid);
			Fun.StableSort((x, y) => om.GetMetaObjectStub(_nProjectHandle, x).Index.CompareTo(om.GetMetaObjectStub(_nProjectHandle, y).Index), members);
			foreach (Guid guid in members)
			{
				Guid parentGuid = GetSVParent(guid);
				SVNodeContainer container = parentGuid != Guid.Empty && _nodes.ContainsKey(parentGuid) ? (SVNodeContainer)_nodes[parentGuid] : this;
				container.AddNode(guid);
			}
		}

		/// <summary>
		/// The view of the object's root: a folder's own view, otherwise the view of the root's type.
		/// </summary>
		private Guid GetViewOf(Guid objectGuid)
		{
			ObjectManager om = APEnvironment.ObjectMgr;
			IMetaObjectStub stub = om.GetMetaObjectStub(_nProjectHandle, objectGuid);
			while (stub.ParentObjectGuid != Guid.Empty && !Typeof.IFolderObject.IsAssignableFrom(stub.ObjectType))
				stub = om.GetMetaObjectStub(_nProjectHandle, stub.ParentObjectGuid);
			if (Typeof.IFolderObject.IsAssignableFrom(stub.ObjectType))
			{
				IFolderObject folder = om.GetObjectToRead(_nProjectHandle, stub.ObjectGuid).Object as IFolderObject;
				if (folder != null)
					return folder.StructuredViewGuid;
			}
			return APEnvironment.StructuredViewDeterminator.GetStructuredViewGuidForRootObjectType(stub.ObjectType);
		}

		private Guid GetSVParent(Guid objectGuid)
		{
			ObjectManager om = APEnvironment.ObjectMgr;
			IMetaObjectStub stub = om.GetMetaObjectStub(_nProjectHandle, objectGuid);
			ISVFoldersProperty folders = stub.Properties.OfType<ISVFoldersProperty>().FirstOrDefault();
			Guid folderGuid = folders != null ? folders.GetParentObject(StructuredViewGuid) : Guid.Empty;
			if (folderGuid != Guid.Empty && om.ExistsObject(_nProjectHandle, folderGuid))
				return folderGuid;
			return stub.ParentObjectGuid;
		}

		/// <summary>
		/// Removes the nodes with their subtrees as one undo step.
		/// </summary>
		public void Remove(ISVNode[] nodes)
		{
			IUndoManager undoMgr = APEnvironment.ObjectMgr.GetUndoManager(_nProjectHandle);
			undoMgr.BeginCompoundAction(string.Empty);
			try
			{
				foreach (ISVNode node in nodes)
				{
					if (!APEnvironment.ObjectMgr.ExistsObject(_nProjectHandle, node.ObjectGuid))
						continue;
					RemoveSVNodeAction action = new RemoveSVNodeAction(APEnvironment.ObjectMgr, node);
					action.Redo();
					undoMgr.AddAction(action);
				}
			}
			finally
			{
				undoMgr.EndCompoundAction();
			}
		}

		/// <summary>
		/// Adds an object at the top of this view; newGuid is the added (or merged into) object.
		/// </summary>
		internal void AddObject(Guid objectGuid, IObject obj, string stName, IPastedObject pastedObject, bool bNoChecks, out Guid newGuid)
		{
			newGuid = APEnvironment.ObjectMgr.AddObject(_nProjectHandle, new ParentInfo(Guid.Empty), objectGuid, obj, stName, -1, bNoChecks, pastedObject);
		}

		internal static void AddMultipleObjects<TVirtualPSNode>(LList<SVMultipleAdditionData<TVirtualPSNode>> additions, int nProjectHandle)
			where TVirtualPSNode : IVirtualPSNode
		{
			ObjectManager om = APEnvironment.ObjectMgr;
			AddMultipleObjectsAction<SVMultipleAdditionData<TVirtualPSNode>> action = new AddMultipleObjectsAction<SVMultipleAdditionData<TVirtualPSNode>>(om, nProjectHandle, additions);
			action.Redo();
			om.GetUndoManager(nProjectHandle).AddAction(action);
		}

		internal void HandleObjectAdded(ObjectEventArgs e) { if (e.ProjectHandle == _nProjectHandle) Rebuild(); }
		internal void HandleObjectRemoved(ObjectRemovedEventArgs e) { if (e.MetaObject.ProjectHandle == _nProjectHandle) Rebuild(); }
		internal void HandleObjectMoved(ObjectMovedEventArgs e) { if (e.ProjectHandle == _nProjectHandle) Rebuild(); }
		internal void HandleObjectPropertyModified(ObjectPropertyEventArgs e) { if (e.ProjectHandle == _nProjectHandle) Rebuild(); }
		internal void HandleObjectLoaded(ObjectEventArgs e) { }
		internal void HandleObjectModified(ObjectModifiedEventArgs e) { }
		internal void HandleObjectRenamed(ObjectRenamedEventArgs e) { }
		internal void HandleObjectAdding(ObjectAddingEventArgs e, ParentInfo parentInfo) { }
	}

	/// <summary>
	/// A node of a structured view; its data is read from the object's meta object stub.
	/// </summary>
	internal class SVNode : SVNodeContainer, ISVNode
	{
		private SVNode _parent;

		internal SVNode(StructuredView structuredView, Guid objectGuid)
		{
			SV = structuredView;
			ObjectGuid = objectGuid;
		}

		public Guid ObjectGuid { get; private set; }
		public int ProjectHandle => SV.ProjectHandle;
		public IStructuredView StructuredView => SV;
		public ISVNode Parent => _parent;
		private IMetaObjectStub Stub => APEnvironment.ObjectMgr.GetMetaObjectStub(ProjectHandle, ObjectGuid);
		public string Name => Stub.Name;
		public Type ObjectType => Stub.ObjectType;
		public int Index => Stub.Index;
		public bool IsFolder => Typeof.IFolderObject.IsAssignableFrom(ObjectType);

		internal void SetParent(SVNode parent)
		{
			_parent = parent;
		}
	}

	/// <summary>
	/// The given nodes sorted by index; nodes without index keep their order.
	/// </summary>
	internal class SortedSVNodeListAdapter
	{
		private readonly LList<ISVNode> _list;

		internal SortedSVNodeListAdapter(ISVNode[] nodes)
		{
			_list = new LList<ISVNode>(nodes);
			Fun.StableSort((x, y) => x.Index.CompareTo(y.Index), _list);
		}

		internal int Count => _list.Count;

		internal ISVNode this[int nIndex] => _list[nIndex];
	}
}
