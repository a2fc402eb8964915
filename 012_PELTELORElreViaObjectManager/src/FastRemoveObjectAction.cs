/*
 * Removes an object together with every object below it as a single undo-stack action that keeps
 * no copies of the removed data. The constructor walks the sub-object tree depth first and records
 * each GUID, children before their parent, so the object passed in ends up as the last entry;
 * Description and Redo both rely on that. Redo then makes two passes over the entries in the same
 * order, first with the final DoRemoveObject argument true and then with it false, and returns the
 * GUID taken from the main object's parent information.
 */
using System;
using System.Text;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Performs a RemoveObjectEx without undoable subaction.
	/// </summary>
	internal class FastRemoveObjectAction : IUndoableAction
	{
		private ObjectManager _objectMgr;
		private int _projectHandle;
		/// <summary>
		/// Post-order list of everything removed; the final element is always the object the action
		/// was created for.
		/// </summary>
		private FastRemoveObjectActionEntry[] _entries;
		/// <summary>
		/// Applied only to the main object; descendants are removed with the check turned off.
		/// </summary>
		private bool _checkParentRelationships;

		public FastRemoveObjectAction(ObjectManager objectMgr, int projectHandle, Guid objectGuid, bool checkParentRelationships)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");
			_objectMgr = objectMgr;
			_projectHandle = projectHandle;
			_checkParentRelationships = checkParentRelationships;
			LList<Guid> guidList = new LList<Guid>();
			this.CollectObjectsToDelete(_projectHandle, objectGuid, guidList);
			_entries = new FastRemoveObjectActionEntry[guidList.Count];
			for (int nEntry = 0; nEntry < guidList.Count; nEntry++)
			{
				IMetaObjectStub metaObjectStub = objectMgr.GetMetaObjectStub(_projectHandle, guidList[nEntry]);
				Debug.Assert(metaObjectStub != null);
				// Parent information is captured here, while the objects still exist, because Redo
				// works only from the stored entries.
				ParentInfo parentInfo = objectMgr.CreateParentInfo(_projectHandle, guidList[nEntry]);
				string stName = metaObjectStub.Name;
				_entries[nEntry] = new FastRemoveObjectActionEntry(guidList[nEntry], parentInfo, stName);
			}
			Debug.Assert(_entries.Length > 0);
		}

		public string Description
		{
			get
			{
				Debug.Assert(_entries.Length > 0);
				return string.Format(
						((IEngine)APEnvironment.Engine).ResourceManager.GetString(typeof(Strings), "RemoveObjectAction"),
						_entries[_entries.Length - 1].Name);
			}
		}

		public object Undo() 
		{
			return null;
		}

		public object Redo()
		{
			Debug.Assert(_entries.Length > 0);
			int nProjectHandle = _projectHandle;
			// The last entry is the main object; its GUID is passed as the second argument of
			// every DoRemoveObject call below.
			Guid parentObjectGuid = _entries[_entries.Length - 1].ObjectGuid;
			// Remove all child objects without checking
			for(int nEntry = 0; nEntry < _entries.Length - 1; nEntry++)
				_objectMgr.DoRemoveObject(
						nProjectHandle, 
						parentObjectGuid, 
						_projectHandle, 
						_entries[nEntry].ObjectGuid, 
						false, 
						true);
				
			// Remove the main object checking its location
			_objectMgr.DoRemoveObject(
						nProjectHandle, 
						parentObjectGuid, 
						_projectHandle, 
						_entries[_entries.Length - 1].ObjectGuid, 
						_checkParentRelationships, 
						true);

			// Send notifications in right order: First all child objects, then the main object, finally the framework
			// notification without checking
			for(int nEntry = 0; nEntry < _entries.Length - 1; nEntry++)
				_objectMgr.DoRemoveObject(
						nProjectHandle, 
						parentObjectGuid, 
						_projectHandle,
						_entries[nEntry].ObjectGuid, 
						false, 
						false);
			// Send notification of removed objects (main object checking the location)
			_objectMgr.DoRemoveObject(
						nProjectHandle, 
						parentObjectGuid, 
						_projectHandle,
						_entries[_entries.Length - 1].ObjectGuid, 
						_checkParentRelationships, 
						false);

			// Return the parent of the removed main object to trigger eventually selection changed etc.
			return _entries[_entries.Length - 1].ParentInfo.ObjectGuid;
		}

		public bool Merge(IUndoableAction action)
		{
			return false;
		}

		private void CollectObjectsToDelete(int nProjectHandle, Guid objectGuid, LList<Guid> listToFill)
		{
			Debug.Assert(listToFill != null);
			IMetaObjectStub metaObjectStub = _objectMgr.GetMetaObjectStub(nProjectHandle, objectGuid);
			Debug.Assert(metaObjectStub != null);
			Guid[] rgSubObjectGuids = metaObjectStub.SubObjectGuids;
			Debug.Assert(rgSubObjectGuids != null);
			// Sort ascending
			Array.Sort(rgSubObjectGuids, new IndexComparerForObjectGuids(_objectMgr, _projectHandle, true));
			// The sibling order set by the sort fixes the order of removal and notification.
			// Example: main object M with children sorting as A then B, and A1 under A, yields A1,
			// A, B, M.
			foreach(Guid childGuid in rgSubObjectGuids)
				this.CollectObjectsToDelete(nProjectHandle, childGuid, listToFill);
			listToFill.Add(objectGuid);
		}
	}

}
