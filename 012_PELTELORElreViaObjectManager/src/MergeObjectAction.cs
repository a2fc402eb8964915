/*
 * Merges a source object into a target object as an undoable action. The first Redo snapshots the
 * target and lets the IObjectMerger apply the change; later Undo and Redo calls just swap stored
 * snapshots of the object in and out. After every completed Undo or Redo exactly one of _oldObject
 * and _newObject holds a snapshot, and that field tells the next call which way to go.
 */
using System;
using PELTELOR.ElreVia.Core.Objects;
using System.Diagnostics;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.ObjectManager
{
	internal class MergeObjectAction : AbstractMemoryOptimizableUndoableAction
	{
		private ObjectManager _objectMgr;
		private IObjectMerger _merger;
		private SwappedObject _sourceObject;
		private int _nProjectHandle;
		private Guid _objectGuid;
		private SwappedObject _oldObject;
		private SwappedObject _newObject;

		public MergeObjectAction(ObjectManager objectMgr, IObjectMerger merger, IObject sourceObject, int nTargetProjectHandle, Guid targetObjectGuid) : base()
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");
			if (merger == null)
				throw new ArgumentNullException("merger");
			if (sourceObject == null)
				throw new ArgumentNullException("sourceObject");
			_objectMgr = objectMgr;
			_merger = merger;
			SwappedObject.Set(ref _sourceObject, sourceObject);
			_nProjectHandle = nTargetProjectHandle;
			_objectGuid = targetObjectGuid;
		}

		public override string Description
		{
			get
			{
				return string.Format(
							((IEngine)APEnvironment.Engine).ResourceManager.GetString(typeof(Strings), "MergeObjectAction"),
							_objectMgr.GetMetaObjectStub(_nProjectHandle, _objectGuid).Name);
			}
		}

		protected override object DoUndo()
		{
			Debug.Assert(_oldObject != null);
			IMetaObject metaObject = null; 
			try
			{
				this.SaveEditors();
				metaObject = _objectMgr.GetObjectToModify(_nProjectHandle, _objectGuid);
				Debug.Assert(metaObject != null);
				SwappedObject.Set(ref _newObject, (IObject)metaObject.Object.Clone());
				((MetaObject)metaObject).ReplaceObject(_oldObject.GetObject());
				_oldObject = null;
				return _objectGuid;
			}
			finally
			{
				if (metaObject != null)
					_objectMgr.DoSetObject(metaObject, true, -1, null);
			}
		}

		protected override object DoRedo()
		{
			IMetaObject metaObject = null;
			// A null _newObject means no Undo has run yet, so this is the first execution: the
			// pre-merge state is cloned for Undo and the merger does the actual work.
			if (_newObject == null)
			{
				metaObject = _objectMgr.GetObjectToRead(_nProjectHandle, _objectGuid);
				Debug.Assert(metaObject != null);
				SwappedObject.Set(ref _oldObject, (IObject)metaObject.Object.Clone());
				_merger.Merge(_sourceObject.GetObject(), _nProjectHandle, _objectGuid);
				return _objectGuid;
			}
			try
			{
				this.SaveEditors();
				metaObject = _objectMgr.GetObjectToModify(_nProjectHandle, _objectGuid);
				Debug.Assert(metaObject != null);
				// The merged state is cloned back into _oldObject before the stored redo snapshot
				// replaces it, so a following Undo finds something to restore.
				SwappedObject.Set(ref _oldObject, (IObject)metaObject.Object.Clone());
				((MetaObject)metaObject).ReplaceObject(_newObject.GetObject());
				_newObject = null;
				return _objectGuid;
			}
			finally
			{
				// Runs even when the replacement throws, so an object fetched for modification is
				// always passed back to DoSetObject.
				if (metaObject != null)
					_objectMgr.DoSetObject(metaObject, true, -1, null);
			}
		}

		protected override bool DoMerge(IUndoableAction action)
		{
			return false;
		}

		/// <summary>
		/// Saves every editor open on the target before its object is cloned and replaced.
		/// </summary>
		private void SaveEditors()
		{
			IEditor[] rgEditors = ((IEngine)APEnvironment.Engine).EditorManager.GetEditors(_nProjectHandle, _objectGuid);
			Debug.Assert(rgEditors != null);
			foreach (IEditor editor in rgEditors)
			{
				editor.Save(true);
			}
		}

        /// <summary>
        /// Yields only the snapshots still held; fields cleared by Undo, Redo or Dispose are
        /// skipped.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<SwappedObject> GetSwappedObjects()
        {
            if (_sourceObject != null)
                yield return _sourceObject;
            if (_oldObject != null)
                yield return _oldObject;
            if (_newObject != null)
                yield return _newObject;
        }

        /// <summary>
        /// Each field is nulled after disposal, so a second call does nothing.
        /// </summary>
        public override void Dispose()
        {
            if (_sourceObject != null)
            {
                _sourceObject.Dispose();
                _sourceObject = null;
            }
            if (_oldObject != null)
            {
                _oldObject.Dispose();
                _oldObject = null;
            }
            if (_newObject != null)
            {
                _newObject.Dispose();
                _newObject = null;
            }
        }

	}
}
