/*
 * Changes the folder an object is placed under in one structured view, as an undoable action. The
 * folder is kept in the object's SVFoldersProperty. The constructor reads the current folder
 * before anything changes, and Undo and Redo write back the old or new GUID through the same Set
 * method, each returning the object's GUID.
 */
using System;
using PELTELOR.ElreVia.Core.Objects;
using System.Diagnostics;

namespace PELTELOR.ElreVia.ObjectManager
{
	internal class SetSVFoldersPropertyGuidAction : IUndoableAction
	{
		private ObjectManager _objectMgr;
		private int _nProjectHandle;
		private Guid _objectGuid;
		private Guid _structuredViewGuid;
		private Guid _oldFolderGuid;
		private Guid _newFolderGuid;

		public SetSVFoldersPropertyGuidAction(ObjectManager objectMgr, int nProjectHandle, Guid objectGuid, Guid structuredViewGuid, Guid folderGuid)
		{
			if (objectMgr == null)
				throw new ArgumentNullException("objectMgr");
			_objectMgr = objectMgr;
			_nProjectHandle = nProjectHandle;
			_objectGuid = objectGuid;
			_structuredViewGuid = structuredViewGuid;
			_newFolderGuid = folderGuid;
			// Guid.Empty when the object has no SVFoldersProperty yet.
			_oldFolderGuid = Get();
		}

		public string Description
		{
			get
			{
				return string.Empty;
			}
		}

		public object Undo()
		{
			Set(_oldFolderGuid);
			return _objectGuid;
		}

		public object Redo()
		{
			Set(_newFolderGuid);
			return _objectGuid;
		}

		public bool Merge(IUndoableAction action)
		{
			return false;
		}

		private ISVNode GetNode()
		{
			IStructuredView sv = _objectMgr.GetStructuredView(_nProjectHandle, _structuredViewGuid);
			Debug.Assert(sv != null);
			return sv.GetNode(_objectGuid);
		}

		private void Set(Guid guid)
		{
			IMetaObject metaObject = null;
			try
			{
				metaObject = _objectMgr.GetObjectToModify(_nProjectHandle, _objectGuid);
				Debug.Assert(metaObject != null);
				SVFoldersProperty svFoldersProperty = metaObject.GetProperty(SVFoldersProperty.TypeGuid) as SVFoldersProperty;
				if (svFoldersProperty == null)
				{
					// A missing property is created so that the first assignment can be stored.
					svFoldersProperty = new SVFoldersProperty();
				}
				// The return value of SetParentObject decides whether the property stays on the
				// object or is removed from it entirely.
				if (svFoldersProperty.SetParentObject(_structuredViewGuid, guid))
				{
					metaObject.AddProperty((IObjectProperty)svFoldersProperty);
				}
				else
				{
					metaObject.RemoveProperty(SVFoldersProperty.TypeGuid);
				}
			}
			finally
			{
				// Commits the change even if adding or removing the property throws.
				if (metaObject != null)
					_objectMgr.DoSetObject(metaObject, true, -1L, null);
			}
		}

		private Guid Get()
		{
			IMetaObject metaObject = _objectMgr.GetObjectToRead(_nProjectHandle, _objectGuid);
			Debug.Assert(metaObject != null);
			SVFoldersProperty svFoldersProperty = metaObject.GetProperty(SVFoldersProperty.TypeGuid) as SVFoldersProperty;
			if (svFoldersProperty == null)
				return Guid.Empty;
			return svFoldersProperty.GetParentObject(_structuredViewGuid);
		}
	}
}
