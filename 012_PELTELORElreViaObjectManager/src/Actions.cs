/*
 * Defines the undo/redo actions for moving, adding, bulk-adding, renaming and removing project
 * objects through an ObjectManager. SwappedObject holds a snapshot of an object that can be
 * written to a binary archive file to free memory and loaded back on demand. The
 * memory-optimizable actions expose their snapshots through GetSwappedObjects and release them in
 * Dispose. DoRedo performs the change and records any merge: the merge target's GUID and a
 * snapshot of its previous content. DoUndo then either restores that content into the target or
 * removes what was added. Constructors read the current object state, so each action must be built
 * before its change is applied.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	#region class SwappedObject
	//---------------------------------------------------------------------------------------------

	internal class SwappedObject : IDisposable
	{
		#region Statics

		/// <summary>
		/// Disposes any snapshot already in the slot before storing the new one, so a field can be
		/// reassigned again and again without leaking temp files or objects. A null obj gives a
		/// snapshot that counts as memory-optimized at once and whose GetObject returns null.
		/// </summary>
		internal static void Set(ref SwappedObject so, IObject obj)
		{
			if (so != null)
				so.Dispose();
			so = new SwappedObject(obj);
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Private, so instances are created only through Set, which handles disposing the previous
		/// snapshot.
		/// </summary>
		private SwappedObject(IObject obj)
		{
			_obj = obj;
		}

		#endregion

		#region Operations

		/// <summary>
		/// Serializes the held object to a file and drops the in-memory reference. It returns early
		/// when already optimized or after an earlier failed attempt, so an object that cannot be
		/// serialized is not retried on every call.
		/// </summary>
		internal void OptimizeMemory()
		{
			if (IsMemoryOptimized || _serializationError)
				return;
			// With a primary project open, the file goes into that project's working folder under
			// a new GUID name with the extension "swappedobject". Otherwise a system temp file is
			// used.
			if (APEnvironment.Engine.Projects.PrimaryProject != null)
				_stTempFile = Path.ChangeExtension(Path.Combine(APEnvironment.ObjectMgr.GetWorkingFolder(APEnvironment.Engine.Projects.PrimaryProject.Handle), Guid.NewGuid().ToString()), "swappedobject");
			else
				_stTempFile = Path.GetTempFileName();

			try
			{
				IArchiveWriter2 saver = APEnvironment.CreateBinaryArchiveWriter();
				saver.Initialize(_stTempFile, Encoding.UTF8);
				saver.Save(_obj);
			}
			catch
			{
				// On failure the partial file is deleted, with delete errors ignored. The path is
				// then cleared, so the object stays in memory and GetObject keeps returning it.
				_serializationError = true;
				try
				{
					AuthFile.Delete(_stTempFile);
				}
				catch
				{
				}
				_stTempFile = null;
				return;
			}

			// Runs only after a successful save. From here on, GetObject rebuilds the object from
			// the file.
			if (_obj is IDisposable)
				((IDisposable)_obj).Dispose();
			_obj = null;
		}

		internal bool IsMemoryOptimized
		{
			get
			{
				// True when the object lives in a file, or when nothing is held at all.
				return _stTempFile != null || _obj == null;
			}
		}

		/// <summary>
		/// Returns the live instance when one is held. Otherwise it loads from the file, which is
		/// kept, so each call returns a freshly deserialized instance. Returns null when neither
		/// exists, for example after Dispose.
		/// </summary>
		internal IObject GetObject()
		{
			if (_obj != null)
				return _obj;
			if (_stTempFile == null)
				return null;
			IArchiveReader loader = APEnvironment.CreateBinaryArchiveReader();
			loader.Initialize(_stTempFile);
			return (IObject)loader.Load();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// Deletes the file only if it still exists, then disposes any live object. After this,
			// GetObject returns null.
			if (_stTempFile != null)
			{
				if (AuthFile.Exists(_stTempFile))
					AuthFile.Delete(_stTempFile);
				_stTempFile = null;
			}

			if (_obj is IDisposable)
				((IDisposable)_obj).Dispose();
			_obj = null;
		}

		#endregion

		private IObject _obj;
		private string _stTempFile;
		private bool _serializationError;
	}

	//---------------------------------------------------------------------------------------------
	#endregion

	#region class AddObjectAction

	internal class MoveObjectAction : AbstractMemoryOptimizableUndoableAction
	{
		#region Constructors
		//-----------------------------------------

		public MoveObjectAction(ObjectManager objectMgr, int nProjectHandle, Guid objectGuid, Guid newParentObjectGuid, int nNewIndex)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");

			_objectMgr = objectMgr;

			_nProjectHandle = nProjectHandle;
			_objectGuid = objectGuid;
			_newParentObjectGuid = newParentObjectGuid;
			_nNewIndex = nNewIndex;

			// Reads the current parent and index before the move happens, because undo moves the
			// object back to exactly this position.
			IMetaObjectStub metaObject = _objectMgr.GetMetaObjectStub(_nProjectHandle, _objectGuid);
			Debug.Assert(metaObject != null);
			_oldParentObjectGuid = metaObject.ParentObjectGuid;
			_nOldIndex = metaObject.Index;
		}
		//-----------------------------------------
		#endregion
		#region Overridden AbstractMemoryOptimizableUndoableAction Members
		//-----------------------------------------

		protected override IEnumerable<SwappedObject> GetSwappedObjects()
		{
			// Only the merge target's earlier content is swappable. The moved object itself stays
			// in the project.
			if (_mergeTargetOriginal != null)
				yield return _mergeTargetOriginal;
		}

		//-----------------------------------------
		#endregion
		#region Overridden IUndoableAction Members
		//-----------------------------------------
		protected override object DoUndo()
		{
			// _mergeTarget is the out value of the last DoRedo. A non-empty value means the move
			// merged the object into an existing one instead of placing it.
			if (_mergeTarget != Guid.Empty)
			{
				// it was a merge
				// -> reset the merged object to the original object
				Debug.Assert(_mergeTargetOriginal != null);

				IMetaObject mergeTarget = null;
				try
				{
					APEnvironment.Engine.EditorManager.SaveAllEditors(true);
					// The merge target is fetched for modification and gets the content captured
					// at redo time. The field is then cleared, so the next redo stores a fresh
					// snapshot.
					mergeTarget = _objectMgr.GetObjectToModify(_nProjectHandle, _mergeTarget);
					Debug.Assert(mergeTarget != null);
					((MetaObject)mergeTarget).ReplaceObject(_mergeTargetOriginal.GetObject());
					_mergeTargetOriginal = null;
				}
				finally
				{
					// Runs in finally, so the target is committed through DoSetObject even if
					// ReplaceObject throws, as long as it was fetched.
					if (mergeTarget != null)
						_objectMgr.DoSetObject(mergeTarget, true, -1, null);
				}
			}
			else
			{
				// it wasn't a merge
				// -> simply move back
				Guid mergeTarget;
				IObject mergedObject;
				// The merge outputs of moving back are discarded. Only the forward move's merge is
				// tracked.
				_objectMgr.DoMoveObject(_nProjectHandle, _objectGuid, _oldParentObjectGuid, _nOldIndex, false, false, out mergeTarget, out mergedObject);
			}

			// Undo and redo both return the moved object's GUID.
			return _objectGuid;
		}
		//-----------------------------------------
		protected override object DoRedo()
		{
			// The merge target is written straight into the field. mergedObject holds the target's
			// content before the merge, or null when there was no merge, and Set disposes any
			// older snapshot.
			_objectMgr.DoMoveObject(_nProjectHandle, _objectGuid, _newParentObjectGuid, _nNewIndex, false, false, out _mergeTarget, out IObject mergedObject);
			SwappedObject.Set(ref _mergeTargetOriginal, mergedObject);

			return _objectGuid;
		}
		//-----------------------------------------
		public override string Description
		{
			get
			{
				// The name is read at query time, so the description shows the object's current
				// name.
				IMetaObjectStub metaObj = _objectMgr.GetMetaObjectStub(_nProjectHandle, _objectGuid);
				Debug.Assert(metaObj != null);
				return string.Format(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "MoveObjectAction"), metaObj.Name);
			}
		}
		//-----------------------------------------
		protected override bool DoMerge(IUndoableAction action)
		{
			// no merging here
			return false;
		}
		//-----------------------------------------
		#endregion
		
		#region Overridden IDisposable Members
		//-----------------------------------------

		public override void Dispose()
		{
			if (_mergeTargetOriginal != null)
			{
				// Only the merge snapshot is owned by this action, so it is the only thing
				// released.
				_mergeTargetOriginal.Dispose();
				_mergeTargetOriginal = null;
			}
		}

		//-----------------------------------------
		#endregion
		
		#region Fields
		//-----------------------------------------

		private ObjectManager _objectMgr;

		private int _nProjectHandle;
		private Guid _objectGuid;
		private Guid _oldParentObjectGuid;
		private Guid _newParentObjectGuid;
		private int _nOldIndex;
		private int _nNewIndex;

		private Guid _mergeTarget;
		private SwappedObject _mergeTargetOriginal;

		//-----------------------------------------
		#endregion
	}

	//---------------------------------------------------------------------------------------------
	internal class AddObjectAction : AbstractMemoryOptimizableUndoableAction
	{
		#region Constructors
		//-----------------------------------------

		public AddObjectAction(ObjectManager objectMgr, int nProjectHandle, ParentInfo parentInfo, Guid objectGuid, IObject obj, string stName, int nIndex, bool bNoChecks, IPastedObject pastedObject)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");

			if (parentInfo == null)
				throw new ArgumentNullException("parentInfo");

			_objectMgr = objectMgr;

			_nProjectHandle = nProjectHandle;
			_parentInfo = parentInfo;
			_objectGuid = objectGuid;
			// The object to add is held as a snapshot so it can be swapped to disk while the
			// action waits in the undo history.
			SwappedObject.Set(ref _obj, obj);
			_stName = stName;
			_nIndex = nIndex;
			_bNoChecks = bNoChecks;
			// The pasted object is used only by the first redo, which clears it afterwards.
			_pastedObject = pastedObject;

			// Note: We don't check IFolderObject here but use the properties found in the pasted object.
			// But we filter the SVFolders property because undoing "add" needs to be accompanied by undoing "SVFolders change" (case 9883).
			if (pastedObject != null)
				_properties = (IObjectProperty[])pastedObject.Properties.Where(p => !(p is ISVFoldersProperty)).ToArray().Clone();
		}
		//-----------------------------------------
		#endregion
		#region Overridden IUndoableAction Members
		//-----------------------------------------
		protected override object DoUndo()
		{
			// Same restore path as the move action. Here the merge target's GUID is returned
			// rather than the object's.
			if (_mergeTarget != Guid.Empty)
			{
				// it was a merge
				// -> reset the merged object to the original object
				Debug.Assert(_mergeTargetOriginal != null);

				IMetaObject mergeTarget = null;
				try
				{
					APEnvironment.Engine.EditorManager.SaveAllEditors(true);
					mergeTarget = _objectMgr.GetObjectToModify(_nProjectHandle, _mergeTarget);
					Debug.Assert(mergeTarget != null);
					((MetaObject)mergeTarget).ReplaceObject(_mergeTargetOriginal.GetObject());
					_mergeTargetOriginal = null;

					// The return inside try still runs the finally block, so the target is
					// committed before the GUID is returned.
					return _mergeTarget;
				}
				finally
				{
					if (mergeTarget != null)
						_objectMgr.DoSetObject(mergeTarget, true, -1, null);
				}
			}
			else
			{
				// Non-merge case: the object is removed again. Its current content is captured
				// first, so a later redo re-adds it with any edits made since the last add.
				APEnvironment.Engine.EditorManager.SaveAllEditors(true);

				// it wasn't a merge
				// -> remove the object
				IObject currentObject = APEnvironment.ObjectMgr.GetObjectToRead(_nProjectHandle, _objectGuid).Object;
				// Set disposes the previous snapshot, which held the object as it was last added.
				SwappedObject.Set(ref _obj, currentObject);
				IMetaObjectStub metaObject = _objectMgr.GetMetaObjectStub(_nProjectHandle, _objectGuid);
				Debug.Assert(metaObject != null);
				// Properties are re-read from the live meta object and cloned, skipping SVFolders
				// for the same reason as in the constructor. They replace whatever the paste
				// supplied, because the next redo passes no pasted object.
				List<IObjectProperty> properties = new List<IObjectProperty>(metaObject.Properties.Length);
				foreach (IObjectProperty prop in metaObject.Properties)
				{
					// see comment in c'tor above
					if (!(prop is ISVFoldersProperty))
						properties.Add((IObjectProperty)((ICloneable)prop).Clone());
				}
				_properties = properties.ToArray();
				// The parent GUID is read before removal, since it is returned after the object is
				// gone.
				Guid parentObjectGuid = metaObject.ParentObjectGuid;

				DoRemoveObjectRecurs(_nProjectHandle, _objectGuid);

				return parentObjectGuid;
			}
		}
		//-----------------------------------------
		private void DoRemoveObjectRecurs(int nProjectHandle, Guid objectGuid)
		{
			// Depth-first removal that deletes children before their parent. For A with child B,
			// which has child C, the order is C, B, A. Every call passes _objectGuid as the first
			// GUID argument, not the current node.
			IMetaObjectStub metaObject = _objectMgr.GetMetaObjectStub(nProjectHandle, objectGuid);
			Debug.Assert(metaObject != null);
			Guid[] subObjectGuids = metaObject.SubObjectGuids;
			Debug.Assert(subObjectGuids != null);
			foreach (Guid subObjectGuid in subObjectGuids)
				DoRemoveObjectRecurs(nProjectHandle, subObjectGuid);

			_objectMgr.DoRemoveObject(_nProjectHandle, _objectGuid, nProjectHandle, objectGuid, false, false);
		}
		//-----------------------------------------
		protected override object DoRedo()
		{
			IObject mergedObject;
			// Re-adds the stored object with the saved properties. Any merge result overwrites
			// _mergeTarget and replaces the snapshot of the target's prior content.
			_objectMgr.DoAddObject(_nProjectHandle, _parentInfo, _objectGuid, _obj.GetObject(), _stName, _nIndex, _bNoChecks, _properties, _pastedObject, out _mergeTarget, out mergedObject);
			SwappedObject.Set(ref _mergeTargetOriginal, mergedObject);
			// Later redos therefore pass a null pasted object and rely on _properties, which undo
			// has refreshed by then.
			_pastedObject = null;

			return _objectGuid;
		}
		//-----------------------------------------
		public override string Description
		{
			get
			{
				return string.Format(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "AddObjectAction"), _stName);
			}
		}
		//-----------------------------------------
		protected override bool DoMerge(IUndoableAction action)
		{
			// no merging here
			return false;
		}
		//-----------------------------------------
		public Guid MergeTarget
		{
			get
			{
				// Reports the merge result of the most recent redo, or Guid.Empty if it did not
				// merge.
				return _mergeTarget;
			}
		}
		//-----------------------------------------

		protected override IEnumerable<SwappedObject> GetSwappedObjects()
		{
			// Yields both the object to add and the merge target's earlier content, whichever are
			// present.
			if (_obj != null)
				yield return _obj;
			if (_mergeTargetOriginal != null)
				yield return _mergeTargetOriginal;
		}

		public override void Dispose()
		{
			if (_obj != null)
			{
				_obj.Dispose();
				_obj = null;
			}

			if (_mergeTargetOriginal != null)
			{
				_mergeTargetOriginal.Dispose();
				_mergeTargetOriginal = null;
			}
		}

		//-----------------------------------------
		#endregion
		
		#region Fields
		//-----------------------------------------

		private ObjectManager _objectMgr;

		private int _nProjectHandle;
		private ParentInfo _parentInfo;
		private Guid _objectGuid;
		private SwappedObject _obj;
		private IObjectProperty[] _properties;
		private string _stName;
		private int _nIndex;
		private bool _bNoChecks;
		/// <summary>
		/// Stays Guid.Empty until a redo merges.
		/// </summary>
		private Guid _mergeTarget = Guid.Empty;
		private SwappedObject _mergeTargetOriginal;
		private IPastedObject _pastedObject;

		//-----------------------------------------
		#endregion
		
	}

	//---------------------------------------------------------------------------------------------
	#endregion

	#region class AddMultipleObjectsAction

	internal class AddMultipleObjectsAction<TMultipleAdditionData> : AbstractMemoryOptimizableUndoableAction
		where TMultipleAdditionData : IMultipleAdditionData
	{
		// c'tor
		public AddMultipleObjectsAction(ObjectManager objectMgr, int nProjectHandle, ICollection<TMultipleAdditionData> records)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");

			_objectMgr = objectMgr;

			_nProjectHandle = nProjectHandle;

			// One undo record is created per input record, in input order. Loaded is called on
			// each record right after its object snapshot has been taken. A null records
			// collection throws at records.Count.
			_dataList = new LList<MultiAddUndoData>(records.Count);
			foreach (TMultipleAdditionData rec in records)
			{
				MultiAddUndoData data = new MultiAddUndoData(rec);
				_dataList.Add(data);
				rec.Loaded();
			}
		}

		private readonly ObjectManager _objectMgr;
		private readonly int _nProjectHandle;
		private readonly LList<MultiAddUndoData> _dataList;


		// IUndoableAction Members

		protected override object DoUndo()
		{
			// Walks the records backwards so later additions are reverted before earlier ones. For
			// records 0, 1, 2 the order is 2, 1, 0.
			for (int i = _dataList.Count - 1; i >= 0; i--)
			{
				MultiAddUndoData data = _dataList[i];
				if (data.MergeTarget != Guid.Empty)
				{
					// it was a merge
					// -> reset the merged object to the original object
					Debug.Assert(data.MergeTargetOriginal != null);

					IMetaObject mergeTarget = null;
					try
					{
						APEnvironment.Engine.EditorManager.SaveAllEditors(true);
						mergeTarget = _objectMgr.GetObjectToModify(_nProjectHandle, data.MergeTarget);
						Debug.Assert(mergeTarget != null);
						((MetaObject)mergeTarget).ReplaceObject(data.MergeTargetOriginal.GetObject());
						// Clears the snapshot so the next redo can capture a new one.
						data.MergeTargetOriginal = null;
					}
					finally
					{
						if (mergeTarget != null)
							_objectMgr.DoSetObject(mergeTarget, true, -1, null);
					}
				}
				else if (data.NewGuid != Guid.Empty)
				{
					// it wasn't a merge
					// -> remove the object
					DoRemoveObjectRecurs(_nProjectHandle, data.NewGuid, data.NewGuid);
					// Cleared so the next redo starts from the empty state its assertion expects.
					data.NewGuid = Guid.Empty;
				}
			}

			// Returns null, unlike the single-object actions, which return a GUID.
			return null;
		}

		//-----------------------------------------
		private void DoRemoveObjectRecurs(int nProjectHandle, Guid objectGuid, Guid rootObjectGuid)
		{
			// rootObjectGuid is passed unchanged through the recursion, so every removal refers to
			// the same top-level added object.
			IMetaObjectStub metaObject = _objectMgr.GetMetaObjectStub(nProjectHandle, objectGuid);
			Debug.Assert(metaObject != null);
			Guid[] subObjectGuids = metaObject.SubObjectGuids;
			Debug.Assert(subObjectGuids != null);
			foreach (Guid subObjectGuid in subObjectGuids)
				DoRemoveObjectRecurs(nProjectHandle, subObjectGuid, rootObjectGuid);

			_objectMgr.DoRemoveObject(_nProjectHandle, rootObjectGuid, nProjectHandle, objectGuid, false, false);
		}

		//-----------------------------------------

		internal class MultiAddUndoData : IDisposable
		{
			/// <summary>
			/// The caller's record, which receives the Loaded, WasAdded, WasMerged, exception and
			/// EventsCalled callbacks.
			/// </summary>
			internal readonly TMultipleAdditionData Info;

			/// <summary>
			/// Set by redo and cleared by undo. A non-empty value marks the record as added and
			/// still present.
			/// </summary>
			internal Guid NewGuid = Guid.Empty;
			internal SwappedObject Obj;
			internal Guid MergeTarget = Guid.Empty;
			internal SwappedObject MergeTargetOriginal;
			internal IPastedObject PastedObject;
			internal int Index;
			/// <summary>
			/// Produced in the second redo phase and consumed in the third.
			/// </summary>
			internal ObjectAddedEventArgs EventArgs;
			internal int EventIndex;

			internal MultiAddUndoData(TMultipleAdditionData data)
			{
				Info = data;
				// The object is captured once, when the record is built. Every redo re-adds from
				// this snapshot.
				SwappedObject.Set(ref Obj, data.GetObject());
				PastedObject = data.PastedObject;
				Index = data.Index;
			}

			internal IEnumerable<SwappedObject> GetSwappedObjects()
			{
				if (Obj != null)
					yield return Obj;
				if (MergeTargetOriginal != null)
					yield return MergeTargetOriginal;
			}

			#region IDisposable Members

			public void Dispose()
			{
				if (Obj != null)
				{
					Obj.Dispose();
					Obj = null;
				}

				if (MergeTargetOriginal != null)
				{
					MergeTargetOriginal.Dispose();
					MergeTargetOriginal = null;
				}
			}

			#endregion
		}


		protected override object DoRedo()
		{
			// Redo works in three passes. It first adds every object without raising the added
			// event, then handles child addition for each record that got a GUID, and finally
			// raises the added events. A failure in one record is reported to that record and does
			// not stop the others.
			foreach (MultiAddUndoData data in _dataList)
			{
				// Every redo starts from a state without these objects; undo resets NewGuid after
				// removing an added object.
				Debug.Assert(data.NewGuid == Guid.Empty);
				try
				{
					TMultipleAdditionData info = data.Info;
					ParentInfo parentInfo = info.GetParentInfo();
					// If this call throws, NewGuid keeps its empty value, so the later passes skip
					// the record.
					data.NewGuid = _objectMgr.DoAddObjectWithoutOnObjectAdded(_nProjectHandle, parentInfo, info.ExpectedGuid, data.Obj.GetObject(), info.Name, data.Index, false, info.GetProperties(), data.PastedObject, out data.MergeTarget, out IObject mergeObject);
					SwappedObject.Set(ref data.MergeTargetOriginal, mergeObject);
					// Exactly one of WasMerged or WasAdded is reported, depending on whether the
					// add merged into an existing object.
					if (data.MergeTarget != Guid.Empty)
						info.WasMerged(data.MergeTarget);
					else
						info.WasAdded(data.NewGuid);
				}
				catch (Exception ex)
				{
					data.Info.ExceptionDuringAddition(ex);
				}
			}

			foreach (MultiAddUndoData data in _dataList)
			{
				// Only records that received a GUID in the first pass take part in child handling.
				if (data.NewGuid != Guid.Empty)
				{
					try
					{
						// Yields the event arguments and index that the third pass needs. An
						// exception here is reported through ExceptionDuringEvent.
						data.EventArgs = _objectMgr.DoAddObjectHandleChildAttition(_nProjectHandle, data.Index, data.PastedObject, data.MergeTarget, data.NewGuid, true, out data.EventIndex);
					}
					catch (Exception ex)
					{
						data.Info.ExceptionDuringEvent(ex);
					}
				}
				// dereference object for optimal "garbage collection"
				data.PastedObject = null;
			}

			// Tell the world we've finally done it!
			// This way we make sure all MergeTargetChanged events have been called before ObjectChanged events, as collected in
			// event.EventArgs.AddedObject.InstanceProperties.ObjectChanges.
			// NB: Single adds hold back their ObjectChanged event until the entire add has been completed, so we better do
			//     the same for multiple adds.
			foreach (MultiAddUndoData data in _dataList)
			{
				// Records with event arguments get their added event. EventsCalled is reported
				// even when raising the event threw.
				if (data.EventArgs != null)
				{
					try
					{
						_objectMgr.DoAddObjectCallOnObjectAdded(data.EventArgs, data.EventIndex);
					}
					catch (Exception ex)
					{
						data.Info.ExceptionDuringEvent(ex);
					}
					data.Info.EventsCalled();
				}
			}

			return null;
		}

		//-----------------------------------------

		public override string Description
		{
			get
			{
				// The description counts the records, not the objects that were actually added.
				return string.Format(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "AddMultipleObjectsAction"), _dataList.Count);
			}
		}

		protected override bool DoMerge(IUndoableAction action)
		{
			// no merging here
			return false;
		}

		protected override IEnumerable<SwappedObject> GetSwappedObjects()
		{
			// Flattens the snapshots of all records.
			foreach (MultiAddUndoData data in _dataList)
				foreach (SwappedObject so in data.GetSwappedObjects())
					yield return so;
		}

		public override void Dispose()
		{
			// Releases every record's snapshots and empties the list. Afterwards, undo and redo
			// have nothing to loop over.
			foreach (MultiAddUndoData data in _dataList)
				data.Dispose();
			_dataList.Clear();
		}
	}

	//---------------------------------------------------------------------------------------------
	#endregion

	#region class RenameObjectAction

	internal class RenameObjectAction : IUndoableAction
	{
		#region Constructors
		//-----------------------------------------

		public RenameObjectAction(ObjectManager objectMgr, int nProjectHandle, Guid objectGuid, string stNewName)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");

			_objectMgr = objectMgr;

			_nProjectHandle = nProjectHandle;
			_objectGuid = objectGuid;
			_stNewName = stNewName;

			// Captures the name before the rename, so the action must be constructed before the
			// object is renamed.
			IMetaObjectStub metaObject = _objectMgr.GetMetaObjectStub(_nProjectHandle, _objectGuid);
			Debug.Assert(metaObject != null);
			_stOldName = metaObject.Name;
		}
		//-----------------------------------------
		#endregion
		#region Implemented IUndoableAction Members
		//-----------------------------------------

		public object Undo()
		{
			// Undo and redo only switch between the two stored names and return the object's GUID.
			_objectMgr.DoRenameObject(_nProjectHandle, _objectGuid, _stOldName);
			return _objectGuid;
		}

		//-----------------------------------------
		public object Redo()
		{
			_objectMgr.DoRenameObject(_nProjectHandle, _objectGuid, _stNewName);
			return _objectGuid;
		}

		//-----------------------------------------

		public string Description
		{
			get
			{
				// The description includes both the old and the new name.
				return string.Format(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "RenameObjectAction"), _stOldName, _stNewName);
			}
		}

		//-----------------------------------------
		public bool Merge(IUndoableAction action)
		{
			// no merging here
			return false;
		}
		//-----------------------------------------
		#endregion
		
		#region Fields
		//-----------------------------------------

		private ObjectManager _objectMgr;

		private int _nProjectHandle;
		private Guid _objectGuid;
		private string _stOldName;
		private string _stNewName;

		//-----------------------------------------
		#endregion
	}

	//---------------------------------------------------------------------------------------------
	#endregion

	#region class RemoveObjectAction

	internal class RemoveObjectAction : AbstractMemoryOptimizableUndoableAction
	{
		#region Constructors
		//-----------------------------------------

		public RemoveObjectAction(ObjectManager objectMgr, int nProjectHandle, Guid objectGuid, bool bCheckParentRelationships)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");

			_objectMgr = objectMgr;

			_nProjectHandle = nProjectHandle;
			_bCheckParentRelationships = bCheckParentRelationships;

			// Filled children first, with the requested root object added last.
			LList<Guid> objectsToDelete = new LList<Guid>();
			CollectObjectsToDelete(_nProjectHandle, objectGuid, objectsToDelete);
			
			_entries = new RemoveObjectActionEntry[objectsToDelete.Count];

			for (int i = 0; i < objectsToDelete.Count; i++)
			{
				// For each collected object, its content and every property are cloned, so the
				// stored copy does not depend on the live object being removed. Parent info, name
				// and index are recorded for re-adding.
				IMetaObject metaObject = _objectMgr.GetObjectToRead(_nProjectHandle, objectsToDelete[i]);
				Debug.Assert(metaObject != null);
				Guid parentObjectGuid = metaObject.ParentObjectGuid;

				IObject obj = (IObject)((ICloneable)metaObject.Object).Clone();

				IObjectProperty[] metaObjectProperties = metaObject.Properties;
				Debug.Assert(metaObjectProperties != null);
				IObjectProperty[] properties = new IObjectProperty[metaObjectProperties.Length];
				for (int j = 0; j < metaObjectProperties.Length; j++)
					properties[j] = (IObjectProperty)((ICloneable)metaObjectProperties[j]).Clone();

				ParentInfo parentInfo = objectMgr.CreateParentInfo(_nProjectHandle, objectsToDelete[i]);
				string stName = metaObject.Name;
				int nIndex = metaObject.Index;
				SwappedObject serializedObj = null;
				// The clone is wrapped so it can be swapped to disk while the action stays in
				// history.
				SwappedObject.Set(ref serializedObj, obj);

				// IsFolder comes from whether the cloned content is an IFolderObject. Redo uses it
				// to choose which removal checks parent relationships.
				_entries[i] = new RemoveObjectActionEntry(objectsToDelete[i], parentInfo, serializedObj, properties, stName, nIndex, obj is IFolderObject);
			}

			Debug.Assert(_entries.Length > 0);
		}
		//-----------------------------------------
		#endregion
		
		#region Overridden IUndoableAction Members
		//-----------------------------------------
		protected override object DoUndo()
		{
			Debug.Assert(_entries.Length > 0);
			// reverse order -> folders last
			for (int i = _entries.Length - 1; i >= 0; i--)
				_objectMgr.DoAddObject(_nProjectHandle, _entries[i].ParentInfo, _entries[i].ObjectGuid, _entries[i].Object.GetObject(), _entries[i].Name, _entries[i].Index, true, _entries[i].Properties, null, out _, out _);

			// Returns the root's GUID, the last entry, which is re-added first.
			return _entries[_entries.Length - 1].ObjectGuid;
		}
		//-----------------------------------------
		protected override object DoRedo()
		{
			Debug.Assert(_entries.Length > 0);

			// Finds the highest-positioned non-folder entry, or -1 when all entries are folders.
			// For entries C (object), B (folder), A (folder) it is 0. Only that removal gets the
			// parent-relationship check, and only when the flag is set.
			int nLastObjectIndex = -1;
			for (int i = _entries.Length - 1; i >= 0; i--)
			{
				if (!_entries[i].IsFolder)
				{
					nLastObjectIndex = i;
					break;
				}
			}

			// The first pass calls DoRemoveObject with true as its last argument, before the
			// pending-deletion set is registered. Every call names the root entry as its first
			// GUID.
			for (int i = 0; i < _entries.Length; i++)
				_objectMgr.DoRemoveObject(_nProjectHandle, _entries[_entries.Length - 1].ObjectGuid, _nProjectHandle, _entries[i].ObjectGuid, i == nLastObjectIndex && _bCheckParentRelationships, true);

			// assign objects which will se deleted soon to avoid problems in MoveResources
			LDictionary<Guid, object> deletedObjects = new LDictionary<Guid, object>();
			foreach (RemoveObjectActionEntry entry in _entries)
				deletedObjects[entry.ObjectGuid] = null;
			// Registers all GUIDs about to be removed. The finally block clears the registration
			// even if a removal throws.
			_objectMgr.SetObjectsToBeDeleted(deletedObjects);

			try
			{
				for (int i = 0; i < _entries.Length; i++)
					_objectMgr.DoRemoveObject(_nProjectHandle, _entries[_entries.Length - 1].ObjectGuid, _nProjectHandle, _entries[i].ObjectGuid, i == nLastObjectIndex && _bCheckParentRelationships, false);
			}
			finally
			 {
				 _objectMgr.SetObjectsToBeDeleted(null);
			}

			// Returns the parent GUID of the root object.
			return _entries[_entries.Length - 1].ParentInfo.ObjectGuid;
		}
		//-----------------------------------------
		public override string Description
		{
			get
			{
				Debug.Assert(_entries.Length > 0);
				// Named after the root object, which is the last entry.
				return string.Format(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "RemoveObjectAction"), _entries[_entries.Length - 1].Name);
			}
		}
		//-----------------------------------------
		protected override bool DoMerge(IUndoableAction action)
		{
			// no merging here
			return false;
		}
		//-----------------------------------------
		#endregion

		private void CollectObjectsToDelete(int nProjectHandle, Guid objectGuid, LList<Guid> listToFill)
		{
			Debug.Assert(listToFill != null);
			Debug.Assert(_objectMgr.GetMetaObjectStub(nProjectHandle, objectGuid) != null);

			// Recursion follows the project structure node's children rather than the meta
			// object's sub-object list.
			IPSNode psNode = _objectMgr.GetProjectStructure(nProjectHandle).FindNode(objectGuid, true);

			Guid[] aSubObjects = Array.ConvertAll(psNode.GetNodes(), (IPSNode n) => n.ObjectGuid);
			Debug.Assert(aSubObjects != null);
			// Children are sorted with IndexComparerForObjectGuids before recursing, so siblings
			// are collected in that comparer's order.
			Array.Sort(aSubObjects, new IndexComparerForObjectGuids(_objectMgr, _nProjectHandle, true));

			foreach (Guid subObjectGuid in aSubObjects)
				CollectObjectsToDelete(nProjectHandle, subObjectGuid, listToFill);

			// Post-order: for A with children B and C, where B has child D, and the comparer puts
			// B before C, the list is D, B, C, A.
			listToFill.Add(objectGuid);
		}
		
		#region Overridden AbstractMemoryOptimizableUndoableAction Members
		//-----------------------------------------

		protected override IEnumerable<SwappedObject> GetSwappedObjects()
		{
			// _entries is null after Dispose, in which case nothing is yielded.
			if (_entries != null)
				foreach (RemoveObjectActionEntry entry in _entries)
					foreach (SwappedObject so in entry.GetSwappedObjects())
						yield return so;
		}

		public override void Dispose()
		{
			if (_entries != null)
			{
				foreach (RemoveObjectActionEntry entry in _entries)
					entry.Dispose();
				// Clearing the array makes Dispose safe to call a second time.
				_entries = null;
			}
		}

		//-----------------------------------------
		#endregion
		
		#region Fields
		//-----------------------------------------

		private ObjectManager _objectMgr;

		private int _nProjectHandle;
		/// <summary>
		/// Stored in collection order: descendants first and the removed root last.
		/// </summary>
		private RemoveObjectActionEntry[] _entries;
		private bool _bCheckParentRelationships;

		//-----------------------------------------
		#endregion
	}

	//---------------------------------------------------------------------------------------------

	#endregion
}
