/*
 * Keeps each open project in a dictionary under a growing integer handle and routes each object
 * call to that project. Public changes (add, rename, move, remove, set) become action objects
 * passed to Perform. Perform runs each action once under SaveCritical.Xaction and records it with
 * the project's undo manager. The actions call back into the internal Do* methods, which change
 * the project, then notify the structured views, then the project structure with the next number
 * from the _nEventIndex counter shared by all projects, and finally the public event.
 */
using System;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// The object manager: holds the open projects by handle. Public changes run as undoable actions
	/// (Redo once, then recorded); the actions call the Do* methods, which change the project and
	/// raise the events the structured views, the project structure and the listeners follow.
	/// </summary>
	[TypeGuid("{6C0E8A42-9B1D-4F3A-8E5C-2D4F6A8B0C17}")]
	[SystemInterface("PELTELOR.ElreVia.Core.Objects.IObjectManager")]
	internal class ObjectManager : IObjectManager6, ISVInterceptionProvider2
	{
		/// <summary>
		/// Handles start at 1 and are not reused while this manager lives, as _nLastProjectHandle
		/// only grows.
		/// </summary>
		private readonly LDictionary<int, Project> _projects = new LDictionary<int, Project>();
		private int _nLastProjectHandle;
		/// <summary>
		/// Sequence number handed to the project structure with each notification. It is shared by
		/// all projects and advanced by one at each use.
		/// </summary>
		private int _nEventIndex;

		public IObjectRelationshipChecker ObjectRelationshipChecker { get; } = new ObjectRelationshipChecker();

		public IObjectFactoryManager ObjectFactoryManager { get; } = new ObjectFactoryManager();

		#region Projects

		public int NewProject(string stWorkingFolder)
		{
			// Creates the working folder if it is missing; an existing folder is used as it is.
			Directory.CreateDirectory(stWorkingFolder);
			int nHandle = ++_nLastProjectHandle;
			_projects[nHandle] = new Project(nHandle, stWorkingFolder, true);
			// A new project records object changes as undoable actions from the start.
			_projects[nHandle].SetObjectModificationRecording(true, null);
			return nHandle;
		}

		public int LoadProject(Stream stream, string stStreamName, string stWorkingFolder)
		{
			Directory.CreateDirectory(stWorkingFolder);
			int nHandle = ++_nLastProjectHandle;
			// The handle is registered before Load. A load that throws unregisters and closes the
			// project before the exception goes on, so no half-loaded project stays reachable by
			// handle.
			Project project = new Project(nHandle, stWorkingFolder, false);
			_projects[nHandle] = project;
			try
			{
				project.Load(stream, stStreamName);
				// Recording is switched on only once loading has succeeded.
				project.SetObjectModificationRecording(true, null);
			}
			catch
			{
				_projects.Remove(nHandle);
				project.Close();
				throw;
			}
			return nHandle;
		}

		public void SaveProject(int nProjectHandle, Stream stream, string stStreamName)
		{
			using (SaveCritical.Xaction())
			{
				Project project = GetProject(nProjectHandle);
				// Listeners hear ProjectSaving before the data is written. After the write, the
				// undo save point marks the saved state and the dirty event follows.
				ProjectSaving?.Invoke(this, new ProjectEventArgs(nProjectHandle));
				project.Save(stream, stStreamName);
				project.UndoManager.SetSavePoint();
				RaiseProjectDirtyChanged(nProjectHandle);
			}
		}

		/// <summary>
		/// This overload only writes the project: it raises no saving or dirty event and sets no
		/// save point. The reporter must be a SaveArchiveReporter, or the cast throws.
		/// </summary>
		public void SaveProject(int nProjectHandle, Stream stream, string stStreamName, Profile profile, string stProfileName, IArchiveReporter reporter)
		{
			using (SaveCritical.Xaction())
				GetProject(nProjectHandle).Save(stream, stStreamName, profile, stProfileName, (SaveArchiveReporter)reporter);
		}

		public void CloseProject(int nProjectHandle)
		{
			Project project = GetProject(nProjectHandle);
			// ProjectClosing runs while the handle still resolves. By the time ProjectClosed runs,
			// the handle is gone and GetProject on it throws.
			ProjectClosing?.Invoke(this, new ProjectEventArgs(nProjectHandle));
			_projects.Remove(nProjectHandle);
			project.Close();
			ProjectClosed?.Invoke(this, new ProjectEventArgs(nProjectHandle));
		}

		public bool ExistsProject(int nProjectHandle) => _projects.ContainsKey(nProjectHandle);

		internal Project GetProject(int nProjectHandle)
		{
			Project project;
			// An unknown handle throws InvalidProjectHandleException; ExistsProject checks without
			// throwing.
			if (!_projects.TryGetValue(nProjectHandle, out project))
				throw new InvalidProjectHandleException(nProjectHandle);
			return project;
		}

		public string GetWorkingFolder(int nProjectHandle) => GetProject(nProjectHandle).WorkingFolder;

		public bool GetProfile(int nProjectHandle, out Profile profile, out string stProfileName) => GetProject(nProjectHandle).GetProfile(out profile, out stProfileName);

		public void FinishLoadProject(int nProjectHandle) => GetProject(nProjectHandle).FinishLoad();

		public bool IsLoadProjectFinished(int nProjectHandle, out int nObjectsRemaining) => GetProject(nProjectHandle).IsLoadFinished(out nObjectsRemaining);

		public void EnableEncryption(int nProjectHandle, string stPassword) => GetProject(nProjectHandle).EnableEncryption(stPassword);

		public IUndoManager GetUndoManager(int nProjectHandle) => GetProject(nProjectHandle).UndoManager;

		public IStructuredView GetStructuredView(int nProjectHandle, Guid structuredViewGuid) => GetProject(nProjectHandle).GetStructuredView(structuredViewGuid);

		public IProjectStructure GetProjectStructure(int nProjectHandle) => GetProject(nProjectHandle).ProjectStructure;

		#endregion

		#region Objects

		public Guid[] GetAllObjects(int nProjectHandle) => GetProject(nProjectHandle).GetAllObjects();

		/// <summary>
		/// Returns false for an unknown project instead of throwing.
		/// </summary>
		public bool ExistsObject(int nProjectHandle, Guid objectGuid) => ExistsProject(nProjectHandle) && GetProject(nProjectHandle).ExistsObject(objectGuid);

		public IMetaObjectStub GetMetaObjectStub(int nProjectHandle, Guid objectGuid) => GetProject(nProjectHandle).GetMetaObjectStub(objectGuid);

		public IMetaObject GetObjectToRead(int nProjectHandle, Guid objectGuid) => GetProject(nProjectHandle).GetObjectToRead(objectGuid);

		public IMetaObject GetObjectToModify(int nProjectHandle, Guid objectGuid)
		{
			Project project = GetProject(nProjectHandle);
			IMetaObject metaObject = project.GetObjectToModify(objectGuid);
			// Unlike GetObjectToRead, taking an object to modify notifies the project structure
			// with the object's index.
			project.ProjectStructure.HandleObjectModificationRequested(new ObjectCancelEventArgs(nProjectHandle, objectGuid, metaObject.Index));
			return metaObject;
		}

		/// <summary>
		/// Writes back an object taken to modify. With object modification recording on, the change
		/// becomes an undoable action.
		/// </summary>
		public void SetObject(IMetaObject metaObject, bool bCommit, object editor)
		{
			if (metaObject == null)
				throw new ArgumentNullException("metaObject");
			Project project = GetProject(metaObject.ProjectHandle);
			// Only a committed change with recording on goes through an undo action. Any other
			// call writes directly, passing −1 as the new timestamp.
			if (bCommit && project.ObjectModificationRecording)
			{
				// Runs before the action captures metaObject.Object.
				project.PrepareSetObject(metaObject);
				SetObjectAction action = new SetObjectAction(this, metaObject.ProjectHandle, metaObject.ObjectGuid, metaObject.Object, project.UndoSetObjectNotificationHandler);
				Perform(metaObject.ProjectHandle, action);
			}
			else
				DoSetObject(metaObject, bCommit, -1, editor);
		}

		/// <summary>
		/// Joins the name path with dots; a path App, Folder, Pou gives "App.Folder.Pou".
		/// </summary>
		public string GetFullName(int nProjectHandle, Guid objectGuid) => string.Join(".", GetProject(nProjectHandle).GetObjectNamePath(objectGuid));

		public string GetUniqueName(int nProjectHandle, Guid parentObjectGuid, Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid) =>
			GetProject(nProjectHandle).GetUniqueName(parentObjectGuid, namespaceGuid, stBaseName, out conflictingObjectGuid);

		public Guid AddObject(int nProjectHandle, Guid parentObjectGuid, Guid objectGuid, IObject obj, string stName) =>
			AddObject(nProjectHandle, parentObjectGuid, objectGuid, obj, stName, -1);

		/// <summary>
		/// Appends with index −1 by default and resolves the given parent through
		/// CreateParentInfoForChildOf, so a folder GUID becomes the folder's own parent plus that
		/// folder.
		/// </summary>
		public Guid AddObject(int nProjectHandle, Guid parentObjectGuid, Guid objectGuid, IObject obj, string stName, int nIndex) =>
			AddObject(nProjectHandle, CreateParentInfoForChildOf(nProjectHandle, parentObjectGuid), objectGuid, obj, stName, nIndex, false, null);

		internal Guid AddObject(int nProjectHandle, ParentInfo parentInfo, Guid objectGuid, IObject obj, string stName, int nIndex, bool bNoChecks, IPastedObject pastedObject)
		{
			AddObjectAction action = new AddObjectAction(this, nProjectHandle, parentInfo, objectGuid, obj, stName, nIndex, bNoChecks, pastedObject);
			Perform(nProjectHandle, action);
			// When the add merged into an existing object, that object's GUID is returned instead
			// of the requested one.
			return action.MergeTarget != Guid.Empty ? action.MergeTarget : objectGuid;
		}

		public void RenameObject(int nProjectHandle, Guid objectGuid, string stNewName) =>
			Perform(nProjectHandle, new RenameObjectAction(this, nProjectHandle, objectGuid, stNewName));

		/// <summary>
		/// Moves the object below the new parent; a folder as new parent sets the object's folder in
		/// the folder's structured view. All of it is one undo step.
		/// </summary>
		public void MoveObject(int nProjectHandle, Guid objectGuid, Guid newParentObjectGuid, int nNewIndex)
		{
			Project project = GetProject(nProjectHandle);
			ParentInfo parentInfo = CreateParentInfoForChildOf(nProjectHandle, newParentObjectGuid);
			IMetaObjectStub stub = project.GetMetaObjectStub(objectGuid);
			// Read before anything moves, so each view's old folder can be compared with the new
			// one.
			ISVFoldersProperty folders = stub.Properties.OfType<ISVFoldersProperty>().FirstOrDefault();
			IUndoManager undoMgr = project.UndoManager;
			// The move and the folder updates form one compound undo step. EndCompoundAction sits
			// in finally, so a throwing step still closes the compound.
			undoMgr.BeginCompoundAction(string.Empty);
			try
			{
				// A move action runs only for a new parent or an explicit index. Moving within the
				// same parent at −1 changes folders only.
				if (stub.ParentObjectGuid != parentInfo.ObjectGuid || nNewIndex != -1)
					Perform(nProjectHandle, new MoveObjectAction(this, nProjectHandle, objectGuid, parentInfo.ObjectGuid, nNewIndex));
				// Covers every view of the project and of the new parent. A view where the folder
				// stays the same gets no action.
				foreach (Guid structuredViewGuid in project.StructuredViews.Union(parentInfo.StructuredViews))
				{
					// An object without a folders property counts as being in no folder,
					// Guid.Empty, in every view.
					Guid oldFolderGuid = folders != null ? folders.GetParentObject(structuredViewGuid) : Guid.Empty;
					Guid newFolderGuid = parentInfo.GetFolderObjectGuid(structuredViewGuid);
					if (oldFolderGuid != newFolderGuid)
						Perform(nProjectHandle, new SetSVFoldersPropertyGuidAction(this, nProjectHandle, objectGuid, structuredViewGuid, newFolderGuid));
				}
			}
			finally
			{
				undoMgr.EndCompoundAction();
			}
		}

		public void RemoveObject(int nProjectHandle, Guid objectGuid) => RemoveObject(nProjectHandle, objectGuid, true);

		internal void RemoveObject(int nProjectHandle, Guid objectGuid, bool bCheckParentRelationships) =>
			Perform(nProjectHandle, new RemoveObjectAction(this, nProjectHandle, objectGuid, bCheckParentRelationships));

		/// <summary>
		/// Runs the action once and records it for undo; a failed action is dropped.
		/// </summary>
		private void Perform(int nProjectHandle, IUndoableAction action)
		{
			using (SaveCritical.Xaction())
			{
				try
				{
					// This first Redo performs the change. If it throws, the action is disposed
					// when it is IDisposable, and nothing is recorded.
					action.Redo();
				}
				catch
				{
					(action as IDisposable)?.Dispose();
					throw;
				}
				// Only an action that ran without throwing reaches the undo manager.
				GetUndoManager(nProjectHandle).AddAction(action);
			}
		}

		#endregion

		#region Auxiliary files

		public bool ExistsAuxiliaryFileEntry(int nProjectHandle, string stName) => GetProject(nProjectHandle).ExistsAuxiliaryFileEntry(stName);

		public string[] GetAuxiliaryFileEntries(int nProjectHandle) => GetProject(nProjectHandle).GetAuxiliaryFileEntries();

		public void GetAuxiliaryFileEntry(int nProjectHandle, string stName, Stream writableStream) => GetProject(nProjectHandle).GetAuxiliaryFileEntry(stName, writableStream);

		public void PutAuxiliaryFileEntry(int nProjectHandle, string stName, Stream readableStream) => GetProject(nProjectHandle).PutAuxiliaryFileEntry(stName, readableStream);

		#endregion

		#region Parent information

		internal ParentInfo CreateParentInfo(int nProjectHandle, Guid objectGuid) => GetProject(nProjectHandle).CreateParentInfo(objectGuid);

		/// <summary>
		/// Where a new child of that node goes: below the object itself, or, for a folder, in the
		/// folder of the folder's structured view and below the folder's own parent.
		/// </summary>
		internal ParentInfo CreateParentInfoForChildOf(int nProjectHandle, Guid parentGuid)
		{
			// Guid.Empty stands for the top level: no parent object and no folders.
			if (parentGuid == Guid.Empty)
				return new ParentInfo(Guid.Empty);
			IMetaObjectStub stub = GetMetaObjectStub(nProjectHandle, parentGuid);
			// A parent that is not a folder is itself the parent.
			if (!Typeof.IFolderObject.IsAssignableFrom(stub.ObjectType))
				return new ParentInfo(parentGuid);
			// For a folder, the child's parent is the folder's own parent, and the folder is set
			// as the child's folder in the folder's view. Example: adding into folder F under
			// object D gives parent D, with folder F in F's view.
			ParentInfo parentInfo = new ParentInfo(stub.ParentObjectGuid);
			IFolderObject folder = GetObjectToRead(nProjectHandle, parentGuid).Object as IFolderObject;
			// When the object does not read as IFolderObject, only the parent is set.
			if (folder != null)
				parentInfo.SetFolderObjectGuid(folder.StructuredViewGuid, parentGuid);
			return parentInfo;
		}

		#endregion

		#region Do* methods called by the actions

		internal Guid DoAddObject(int nProjectHandle, ParentInfo parentInfo, Guid objectGuid, IObject obj, string stName, int nIndex, bool bNoChecks, IObjectProperty[] properties, IPastedObject pastedObject, out Guid mergeTarget, out IObject mergeTargetOriginal)
		{
			// Adds without notifying, then takes an event index and builds the added event, then
			// notifies. A merge yields no event, so the last step is skipped.
			Guid newGuid = DoAddObjectWithoutOnObjectAdded(nProjectHandle, parentInfo, objectGuid, obj, stName, nIndex, bNoChecks, properties, pastedObject, out mergeTarget, out mergeTargetOriginal);
			int nEventIndex;
			ObjectAddedEventArgs e = DoAddObjectHandleChildAttition(nProjectHandle, nIndex, pastedObject, mergeTarget, newGuid, true, out nEventIndex);
			if (e != null)
				DoAddObjectCallOnObjectAdded(e, nEventIndex);
			return newGuid;
		}

		internal Guid DoAddObjectWithoutOnObjectAdded(int nProjectHandle, ParentInfo parentInfo, Guid objectGuid, IObject obj, string stName, int nIndex, bool bNoChecks, IObjectProperty[] properties, IPastedObject pastedObject, out Guid mergeTarget, out IObject mergeTargetOriginal)
		{
			Project project = GetProject(nProjectHandle);
			ObjectAddingEventArgs adding = new ObjectAddingEventArgs(nProjectHandle, parentInfo.ObjectGuid, objectGuid, obj, stName, nIndex);
			// The public listeners and then each structured view can veto by setting
			// adding.Exception. It is thrown before anything is added.
			ObjectAdding?.Invoke(this, adding);
			project.ForeachStructuredViewRaiseObjectAdding(adding, parentInfo);
			if (adding.Exception != null)
				throw adding.Exception;

			// Null entries are dropped, and null properties count as none.
			LList<IObjectProperty> allProperties = new LList<IObjectProperty>((properties ?? new IObjectProperty[0]).Where(p => p != null));
			if (parentInfo.StructuredViews.Length > 0)
			{
				// An incoming folders property is cloned rather than changed. The clone, given
				// this parent's folders, replaces it in the list.
				ISVFoldersProperty previous = allProperties.OfType<ISVFoldersProperty>().FirstOrDefault();
				SVFoldersProperty folders = previous != null ? (SVFoldersProperty)((ICloneable)previous).Clone() : new SVFoldersProperty();
				allProperties.RemoveAll(p => p is ISVFoldersProperty);
				bool bAny = false;
				foreach (Guid structuredViewGuid in parentInfo.StructuredViews)
					bAny = folders.SetParentObject(structuredViewGuid, parentInfo.GetFolderObjectGuid(structuredViewGuid));
				if (bAny)
					allProperties.Add(folders);
			}
			// mergeTarget comes back non-empty when the project merged the new object into an
			// existing one.
			return project.AddObject(parentInfo.ObjectGuid, objectGuid, obj, stName, nIndex, bNoChecks, allProperties.ToArray(), out mergeTarget, out mergeTargetOriginal);
		}

		/// <summary>
		/// Takes the event index of the addition; a merge is reported as a modification of the merge
		/// target and gives no added event.
		/// </summary>
		internal ObjectAddedEventArgs DoAddObjectHandleChildAttition(int nProjectHandle, int nIndex, IPastedObject pastedObject, Guid mergeTarget, Guid newGuid, bool bRaiseEvents, out int nEventIndex)
		{
			// The index is taken even for a merge, so every add uses up one number.
			nEventIndex = _nEventIndex++;
			if (mergeTarget != Guid.Empty)
			{
				// With bRaiseEvents false, a merge is reported to no one.
				if (bRaiseEvents)
					RaiseObjectModified(new ObjectModifiedEventArgs(nProjectHandle, mergeTarget, null));
				return null;
			}
			return new ObjectAddedEventArgs(nProjectHandle, newGuid, nIndex, pastedObject);
		}

		internal void DoAddObjectCallOnObjectAdded(ObjectAddedEventArgs e, int nEventIndex)
		{
			Project project = GetProject(e.ProjectHandle);
			// Views first, then the project structure with the reserved index, then the public
			// ObjectAdded event.
			project.ForeachStructuredViewRaiseObjectAdded(e);
			project.ProjectStructure.HandleObjectAdded(e, nEventIndex);
			ObjectAdded?.Invoke(this, e);
		}

		internal void DoMoveObject(int nProjectHandle, Guid objectGuid, Guid newParentObjectGuid, int nNewIndex, bool bNoChecks, bool bAddingObject, out Guid mergeTarget, out IObject mergeTargetOriginal)
		{
			Project project = GetProject(nProjectHandle);
			IMetaObjectStub stub = project.GetMetaObjectStub(objectGuid);
			// Old parent and index are captured before the move; the stub is read again afterwards
			// for the new index.
			Guid oldParentObjectGuid = stub.ParentObjectGuid;
			int nOldIndex = stub.Index;
			project.MoveObject(objectGuid, newParentObjectGuid, nNewIndex, bNoChecks, bAddingObject, out mergeTarget, out mergeTargetOriginal);
			// A move that merged into another object is reported only as a modification of that
			// object.
			if (mergeTarget != Guid.Empty)
			{
				RaiseObjectModified(new ObjectModifiedEventArgs(nProjectHandle, mergeTarget, null));
				return;
			}
			ObjectMovedEventArgs e = new ObjectMovedEventArgs(nProjectHandle, objectGuid, oldParentObjectGuid, nOldIndex, newParentObjectGuid, stub.Index);
			project.ForeachStructuredViewRaiseObjectMoved(e);
			project.ProjectStructure.HandleObjectMoved(e, _nEventIndex++);
			ObjectMoved?.Invoke(this, e);
		}

		internal void DoRenameObject(int nProjectHandle, Guid objectGuid, string stNewName)
		{
			Project project = GetProject(nProjectHandle);
			string stOldName = project.GetMetaObjectStub(objectGuid).Name;
			project.RenameObject(objectGuid, stNewName);
			// Renaming to the same name still reaches the project, but raises no events and takes
			// no index.
			if (stOldName == stNewName)
				return;
			ObjectRenamedEventArgs e = new ObjectRenamedEventArgs(nProjectHandle, objectGuid, stOldName, stNewName);
			project.ForeachStructuredViewRaiseObjectRenamed(e);
			project.ProjectStructure.HandleObjectRenamed(e, _nEventIndex++);
			ObjectRenamed?.Invoke(this, e);
		}

		/// <summary>
		/// With bSimulate the removal is only checked and announced; otherwise the object is removed
		/// and the removal is reported.
		/// </summary>
		internal void DoRemoveObject(int nRootProjectHandle, Guid rootObjectGuid, int nProjectHandle, Guid objectGuid, bool bCheckRelationships, bool bSimulate)
		{
			Project project = GetProject(nProjectHandle);
			// An object that no longer exists is ignored, so removing it twice has no effect.
			if (!project.ExistsObject(objectGuid))
				return;
			ObjectRemovingEventArgs removing = new ObjectRemovingEventArgs(nProjectHandle, objectGuid, project.GetMetaObjectStub(objectGuid).Index);
			// The simulated pass raises only ObjectRemoving, where a listener can veto through the
			// exception. It then has the project run the removal with its last argument true.
			if (bSimulate)
			{
				ObjectRemoving?.Invoke(this, removing);
				if (removing.Exception != null)
					throw removing.Exception;
				project.RemoveObject(objectGuid, bCheckRelationships, true);
				return;
			}
			// The object is fully loaded before removal, as the removed event is built from this
			// meta object after it leaves the project.
			MetaObject metaObject = (MetaObject)project.GetObjectToRead(objectGuid);
			metaObject.EnsureObjectLoaded();
			// The project structure hears of the removal before and after it, each time with its
			// own index.
			project.ProjectStructure.HandleObjectRemoving2(removing, _nEventIndex++);
			project.RemoveObject(objectGuid, bCheckRelationships, false);
			ObjectRemovedEventArgs e = new ObjectRemovedEventArgs(metaObject);
			project.ForeachStructuredViewRaiseObjectRemoved(e);
			project.ProjectStructure.HandleObjectRemoved(e, _nEventIndex++);
			ObjectRemoved?.Invoke(this, e);
		}

		internal void DoSetObject(IMetaObject metaObject, bool bCommit, long nNewTimestamp, object editor)
		{
			Project project = GetProject(metaObject.ProjectHandle);
			bool bUndone;
			// No events are raised without commit, or when the project reports bUndone.
			project.SetObject(metaObject, bCommit, nNewTimestamp, out bUndone);
			if (bCommit && !bUndone)
			{
				// ObjectSet is raised before ObjectModified; the structure and the views hear only
				// the modification.
				RaiseObjectSet(new ObjectSetEventArgs(metaObject, bCommit, metaObject.TimeStamp, true, editor));
				RaiseObjectModified(new ObjectModifiedEventArgs(metaObject.ProjectHandle, metaObject.ObjectGuid, editor));
			}
		}

		/// <summary>
		/// Called by the removal actions with the objects a running removal is about to delete (null
		/// when it ends); nothing in this object manager consults that set.
		/// </summary>
		internal void SetObjectsToBeDeleted(LDictionary<Guid, object> objectsToBeDeleted)
		{
		}

		#endregion

		#region Raise* methods called by the project and its objects

		internal void RaiseObjectExporting(object sender, ObjectCancelEventArgs e) => ObjectExporting?.Invoke(sender, e);

		internal void RaiseObjectExported(object sender, ObjectEventArgs e) => ObjectExported?.Invoke(sender, e);

		internal void RaiseObjectSet(ObjectSetEventArgs e) => ObjectSet?.Invoke(this, e);

		/// <summary>
		/// Same order as the other notifications: views, project structure with the next index,
		/// public event.
		/// </summary>
		internal void RaiseObjectModified(ObjectModifiedEventArgs e)
		{
			Project project = GetProject(e.ProjectHandle);
			project.ForeachStructuredViewRaiseObjectModified(e);
			project.ProjectStructure.HandleObjectModified(e, _nEventIndex++);
			ObjectModified?.Invoke(this, e);
		}

		/// <summary>
		/// A listener vetoes the property change by setting the exception, which is returned.
		/// </summary>
		internal Exception RaiseObjectPropertyModifying(int nProjectHandle, Guid objectGuid, IObjectProperty oldProperty, IObjectProperty newProperty)
		{
			// Only the public event is raised. The exception left on e after all handlers ran is
			// returned, and null means no veto.
			ObjectPropertyModifyingEventArgs e = new ObjectPropertyModifyingEventArgs(nProjectHandle, objectGuid, oldProperty, newProperty);
			ObjectPropertyModifying?.Invoke(this, e);
			return e.Exception;
		}

		internal void RaiseObjectPropertyModified(int nProjectHandle, Guid objectGuid, IObjectProperty oldProperty, IObjectProperty newProperty)
		{
			Project project = GetProject(nProjectHandle);
			ObjectPropertyEventArgs e = new ObjectPropertyEventArgs(nProjectHandle, objectGuid, oldProperty, newProperty);
			project.ForeachStructuredViewRaiseObjectPropertyModified(e);
			project.ProjectStructure.HandleObjectPropertyModified(e, _nEventIndex++);
			ObjectPropertyModified?.Invoke(this, e);
		}

		internal void RaiseObjectLoaded(int nProjectHandle, Guid objectGuid)
		{
			// A loaded object is not passed to the project structure and takes no event index.
			ObjectEventArgs e = new ObjectEventArgs(nProjectHandle, objectGuid);
			GetProject(nProjectHandle).ForeachStructuredViewRaiseObjectLoaded(e);
			ObjectLoaded?.Invoke(this, e);
		}

		internal void RaiseProjectLoadFinished(int nProjectHandle) => ProjectLoadFinished?.Invoke(this, new ProjectEventArgs(nProjectHandle));

		internal void RaiseProjectDirtyChanged(int nProjectHandle) => ProjectDirtyChanged?.Invoke(this, new ProjectEventArgs(nProjectHandle));

		internal void RaiseLossOfDataWarning(LossOfDataWarningEventArgs e) => LossOfDataWarning?.Invoke(this, e);

		internal void RaiseUnserializableDataError(UnserializableDataErrorEventArgs e) => UnserializableDataError?.Invoke(this, e);

		internal void RaiseUnknownDataWarning(UnknownDataWarningEventArgs e) => UnknownDataWarning?.Invoke(this, e);

		/// <summary>
		/// Asks the listeners for the password of an encrypted project; null when nobody answers.
		/// </summary>
		internal string RaisePromptEncryptionPassword(Stream stream, string stStreamName, string stWorkingFolder)
		{
			PromptEncryptionPasswordEventArgs e = new PromptEncryptionPasswordEventArgs(stream, stStreamName, stWorkingFolder);
			PromptEncryptionPassword?.Invoke(this, e);
			// Null when no handler set a password, including when there are no handlers.
			return e.Password;
		}

		/// <summary>
		/// Raised with the structured view as sender, not the manager.
		/// </summary>
		public void RaiseNodesCopying(IStructuredView structuredView, SVNodesCopyingEventArgs e) => NodesCopying?.Invoke(structuredView, e);

		#endregion

		#region Events

		/// <summary>
		/// Declared with ObjectEventArgs; DoAddObjectCallOnObjectAdded passes ObjectAddedEventArgs.
		/// </summary>
		public event EventHandler<ObjectEventArgs> ObjectAdded;
		public event EventHandler<ObjectAddingEventArgs> ObjectAdding;
		public event EventHandler<ObjectRenamedEventArgs> ObjectRenamed;
		public event EventHandler<ObjectMovedEventArgs> ObjectMoved;
		public event EventHandler<ObjectRemovingEventArgs> ObjectRemoving;
		public event EventHandler<ObjectRemovedEventArgs> ObjectRemoved;
		public event EventHandler<ObjectModifiedEventArgs> ObjectModified;
		public event EventHandler<ObjectSetEventArgs> ObjectSet;
		public event EventHandler<ObjectEventArgs> ObjectLoaded;
		public event EventHandler<ObjectPropertyModifyingEventArgs> ObjectPropertyModifying;
		public event EventHandler<ObjectPropertyEventArgs> ObjectPropertyModified;
		public event EventHandler<ObjectCancelEventArgs> ObjectExporting;
		public event EventHandler<ObjectEventArgs> ObjectExported;
		public event EventHandler<ProjectEventArgs> ProjectLoadFinished;
		public event EventHandler<ProjectEventArgs> ProjectDirtyChanged;
		public event EventHandler<ProjectEventArgs> ProjectSaving;
		public event EventHandler<ProjectEventArgs> ProjectClosing;
		/// <summary>
		/// Uses its own delegate type, unlike the EventHandler&lt;T&gt; events around it.
		/// </summary>
		public event ProjectClosedEventHandler ProjectClosed;
		public event EventHandler<PromptEncryptionPasswordEventArgs> PromptEncryptionPassword;
		public event EventHandler<LossOfDataWarningEventArgs> LossOfDataWarning;
		public event EventHandler<UnserializableDataErrorEventArgs> UnserializableDataError;
		public event EventHandler<UnknownDataWarningEventArgs> UnknownDataWarning;
		public event EventHandler<SVNodesCopyingEventArgs> NodesCopying;

		#endregion
	}
}
