/*
 * Replaces the content of one object with a new object as an undoable action. The new object is
 * stored at construction; each Redo or Undo saves open editors, clones the current content into
 * the opposite field, installs a clone of the stored snapshot and clears that field. Between calls
 * exactly one of _oldObject and _newObject is held, which the assertions in Undo and Redo expect.
 */
using System;
using PELTELOR.ElreVia.Core.Objects;
using System.Diagnostics;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.ObjectManager
{
	internal class SetObjectAction : AbstractMemoryOptimizableUndoableAction, IUndoableAction2
	{
		private ObjectManager _objectMgr;
		private int _nProjectHandle;
		private Guid _objectGuid;
		private SwappedObject _oldObject;
		private SwappedObject _newObject;
		/// <summary>
		/// Optional callback consulted by CheckUndo; when it is null, Undo is always allowed.
		/// </summary>
		private UndoSetObjectNotificationHandler _undoNotificationHandler;

		public SetObjectAction(ObjectManager objectMgr, int nProjectHandle, Guid objectGuid, IObject newObject, UndoSetObjectNotificationHandler undoNotificationHandler)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");
			if (newObject == null)
				throw new ArgumentNullException("newObject");
			_objectMgr = objectMgr;
			_nProjectHandle = nProjectHandle;
			_objectGuid = objectGuid;
			SwappedObject.Set(ref _newObject, newObject);
			_undoNotificationHandler = undoNotificationHandler;
		}

		public override string Description
		{
			get
			{
				return string.Format(
							((IEngine)APEnvironment.Engine).ResourceManager.GetString(typeof(Strings), "SetObjectAction"),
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
				// The current content becomes the redo snapshot before the old one is put back.
				SwappedObject.Set(ref _newObject, (IObject)metaObject.Object.Clone());
				((MetaObject)metaObject).ReplaceObject((IObject)_oldObject.GetObject().Clone());
				_oldObject = null;
				return _objectGuid;
			}
			finally
			{
				// Runs on success and on exceptions, so an object fetched for modification is
				// always handed back to DoSetObject.
				if (metaObject != null)
					_objectMgr.DoSetObject(metaObject, true, -1, null);
			}
		}

		protected override object DoRedo()
		{
			Debug.Assert(_newObject != null);
			IMetaObject metaObject = null;
			try
			{
				this.SaveEditors();
				metaObject = _objectMgr.GetObjectToModify(_nProjectHandle, _objectGuid);
				Debug.Assert(metaObject != null);
				SwappedObject.Set(ref _oldObject, (IObject)metaObject.Object.Clone());
				((MetaObject)metaObject).ReplaceObject((IObject)_newObject.GetObject().Clone());
				_newObject = null;
				return _objectGuid;
			}
			finally
			{
				if (metaObject != null)
					_objectMgr.DoSetObject(metaObject, true, -1, null);
			}
		}

		protected override bool DoMerge(IUndoableAction action)
		{
			return false;
		}

		/// <summary>
		/// Saves each editor open on this object before its content is cloned and replaced.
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
		/// Leaves the decision to the notification handler when one was given; otherwise Undo may
		/// proceed. CheckRedo has no such hook and always returns true.
		/// </summary>
		public bool CheckUndo()
		{
			if (_undoNotificationHandler != null)
				return _undoNotificationHandler(_nProjectHandle, _objectGuid);
			return true;
		}

		public bool CheckRedo()
		{
			return true;
		}

        protected override System.Collections.Generic.IEnumerable<SwappedObject> GetSwappedObjects()
        {
            if (_oldObject != null)
                yield return _oldObject;
            if (_newObject != null)
                yield return _newObject;
        }

        /// <summary>
        /// Each snapshot is disposed once and nulled, so further calls do nothing.
        /// </summary>
        public override void Dispose()
        {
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
