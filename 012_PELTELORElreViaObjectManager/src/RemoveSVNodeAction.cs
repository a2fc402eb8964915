/*
 * Removes a node of a structured view together with all nodes below it, and can add them back on
 * Undo. The constructor collects the node GUIDs children first and takes a full copy of each
 * object, its properties and its place under its parent, so Undo can re-add them after the
 * originals are gone. Redo removes every object and then runs a notification pass while the whole
 * set is registered with the manager as objects to be deleted. The last entry is always the node
 * the action was created for.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using System.Diagnostics;

namespace PELTELOR.ElreVia.ObjectManager
{
	internal class RemoveSVNodeAction : AbstractMemoryOptimizableUndoableAction
	{
		private ObjectManager _objectMgr;
		private int _nProjectHandle;
		private RemoveObjectActionEntry[] _entries;
		/// <summary>
		/// The structured view the node belongs to; Redo uses it to look up each child's folder in
		/// this view.
		/// </summary>
		private Guid _structuredViewGuid;

		public RemoveSVNodeAction(ObjectManager objectMgr, ISVNode svNode)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");
			if (svNode == null)
				throw new ArgumentNullException("svNode");
			_objectMgr = objectMgr;
			_nProjectHandle = svNode.ProjectHandle;
			_structuredViewGuid = svNode.StructuredView.StructuredViewGuid;
			LList<Guid> guidList = new LList<Guid>();
			this.CollectObjectsToDelete(svNode, guidList);
			_entries = new RemoveObjectActionEntry[guidList.Count];
			for(int nEntry = 0; nEntry < guidList.Count; nEntry++)
			{
				IMetaObject metaObject = _objectMgr.GetObjectToRead(svNode.ProjectHandle, guidList[nEntry]);
				Debug.Assert(metaObject != null);
				Guid parentGuid = metaObject.ParentObjectGuid;
				// Object and properties are stored as clones rather than as the live instances
				// held by the manager.
				IObject theObject = (IObject)(metaObject.Object as ICloneable).Clone();
				IObjectProperty[] objectProperties = metaObject.Properties;
				Debug.Assert(objectProperties != null);
				IObjectProperty[] copiedProperties = new IObjectProperty[objectProperties.Length];
				for(int nProperty = 0; nProperty < objectProperties.Length; nProperty++)
					copiedProperties[nProperty] = (IObjectProperty)(objectProperties[nProperty] as ICloneable).Clone();
				ParentInfo parentInfo = objectMgr.CreateParentInfo(svNode.ProjectHandle, guidList[nEntry]);
				string stName = metaObject.Name;
				int nIndex = metaObject.Index;
				SwappedObject swappedObject = null;
				SwappedObject.Set(ref swappedObject, theObject);
				_entries[nEntry] = new RemoveObjectActionEntry(
						guidList[nEntry], 
						parentInfo, 
						swappedObject,
						copiedProperties,
						stName, 
						nIndex, 
						theObject is IFolderObject);
			}
			Debug.Assert(_entries.Length > 0);
		}

		public override string Description
		{
			get
			{
				Debug.Assert(_entries.Length > 0);
				return string.Format(
						((IEngine)APEnvironment.Engine).ResourceManager.GetString(typeof(Strings), "RemoveObjectAction"),
						_entries[_entries.Length - 1].Name);
			}
		}

		protected override object DoUndo()
		{
			Debug.Assert(_entries.Length > 0);
			// Walking backwards re-adds parents before their children. Example: root R whose
			// sorted children are A and B, with A1 under A, is collected as B, A1, A, R and
			// restored as R, A, A1, B.
			for(int nEntry = _entries.Length - 1; nEntry >= 0; nEntry--)
			{
				// Objects that still exist are skipped, so no entry is added twice.
				if (!_objectMgr.ExistsObject(_nProjectHandle, _entries[nEntry].ObjectGuid))
				{
					Guid newGuid;
					IObject newObject;
					_objectMgr.DoAddObject(
							_nProjectHandle, 
							_entries[nEntry].ParentInfo, 
							_entries[nEntry].ObjectGuid,
							_entries[nEntry].Object.GetObject(),
							_entries[nEntry].Name, 
							_entries[nEntry].Index, 
							true, 
							_entries[nEntry].Properties,
							null,
							out newGuid,
							out newObject);
				}
			}
			// Returns the main object's GUID, the one re-added first.
			return _entries[_entries.Length - 1].ObjectGuid;
		}

		protected override object DoRedo()
		{
			Debug.Assert(_entries.Length > 0);
			int nProjectHandle = _nProjectHandle;
			// The main object, the last entry, is passed as the second argument of every removal
			// call below.
			Guid folderGuid = _entries[_entries.Length - 1].ObjectGuid;
			IMetaObjectStub parentStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, folderGuid);
			Debug.Assert(parentStub != null);
			// Whether the main object's type is a folder object decides if children can be marked
			// as fetched from it in the loop below.
			bool isFolderObject = Typeof.IFolderObject.IsAssignableFrom(parentStub.ObjectType);
			// Remove all child objects without checking
			for(int nEntry = 0; nEntry < _entries.Length - 1; nEntry++)
			{
				bool fetchedFromParent = false;
				// If fetched from folder object in the catalog, send a special notification in order to fill the catalog
				if (isFolderObject && _entries[nEntry].ParentInfo != null && _entries[nEntry].ParentInfo.GetFolderObjectGuid(_structuredViewGuid) == folderGuid)
					fetchedFromParent = true; 
				_objectMgr.DoRemoveObject(
						nProjectHandle, 
						folderGuid, 
						_nProjectHandle, 
						_entries[nEntry].ObjectGuid, 
						fetchedFromParent, 
						true);
			}
			// Remove the main object checking its location
			_objectMgr.DoRemoveObject(nProjectHandle, folderGuid, _nProjectHandle, _entries[_entries.Length - 1].ObjectGuid, true, true);

			// Every removed GUID, main object included, is registered with the manager only for
			// the notification pass; the finally block clears the registration again even when a
			// notification throws.
			LDictionary<Guid, object> mapObjectsToBeDeleted = new LDictionary<Guid, object>();
			foreach (RemoveObjectActionEntry entry in _entries)
			{
				mapObjectsToBeDeleted[entry.ObjectGuid] = null;
			}
			_objectMgr.SetObjectsToBeDeleted(mapObjectsToBeDeleted);
			try
			{
				// Send notifications in right order: First all child objects, then the main object, finally the framework
				// notification without checking
				for (int nEntry = 0; nEntry < _entries.Length - 1; nEntry++)
				{
					_objectMgr.DoRemoveObject(nProjectHandle, folderGuid, _nProjectHandle, _entries[nEntry].ObjectGuid, false, false);
				}
				// Send notification of removed objects (main object checking the location)
				_objectMgr.DoRemoveObject(
							nProjectHandle,
							folderGuid,
							_nProjectHandle,
							_entries[_entries.Length - 1].ObjectGuid,
							true,
							false);
			}
			finally
			{
				_objectMgr.SetObjectsToBeDeleted(null);
			}
			// Return the parent of the removed main object to trigger eventually selection changed etc.
			return _entries[_entries.Length - 1].ParentInfo.ObjectGuid;
		}

		protected override bool DoMerge(PELTELOR.ElreVia.Core.Objects.IUndoableAction action)
		{
			return false;
		}

		private void CollectObjectsToDelete(ISVNode node, LList<Guid> listToFill)
		{
			Debug.Assert(node != null);
			Debug.Assert(listToFill != null);
			// Children are visited from last to first in sorted order, and each node is added
			// after its whole subtree, so the list is post-order with the start node at the end.
			SortedSVNodeListAdapter sortedNodes = new SortedSVNodeListAdapter(node.Children);
			// Remove in reversed order
			for (int nChild = sortedNodes.Count - 1; nChild >= 0; nChild--)
				CollectObjectsToDelete(sortedNodes[nChild], listToFill);
			listToFill.Add(node.ObjectGuid);
		}

		/// <summary>
		/// Returns the object copies of all entries; after Dispose the array is null and nothing is
		/// yielded.
		/// </summary>
		protected override System.Collections.Generic.IEnumerable<SwappedObject> GetSwappedObjects()
		{
			if (_entries != null)
			{
				foreach (var entry in _entries)
				{
					foreach (var swappedObject in entry.GetSwappedObjects())
						yield return swappedObject;
				}
			}
		}

		public override void Dispose()
		{
			if (_entries != null)
			{
				foreach (var entry in _entries)
				{
					entry.Dispose();
				}
				_entries = null;
			}
		}
	}
}
