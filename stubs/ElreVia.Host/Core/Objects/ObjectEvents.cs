// Stand-in for the IDE host framework: the object manager's event arguments and handlers.
using System;
using System.IO;

namespace PELTELOR.ElreVia.Core.Objects
{
    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(int nProjectHandle, Guid objectGuid) : this(nProjectHandle, objectGuid, -1) { }
        public ObjectEventArgs(int nProjectHandle, Guid objectGuid, int nIndex) { ProjectHandle = nProjectHandle; ObjectGuid = objectGuid; Index = nIndex; }
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
        public int Index { get; }
    }

    public class ObjectCancelEventArgs : ObjectEventArgs
    {
        public ObjectCancelEventArgs(int nProjectHandle, Guid objectGuid, int nIndex) : base(nProjectHandle, objectGuid, nIndex) { }
        /// <summary>Set by a handler to veto the operation.</summary>
        public Exception Exception { get; set; }
    }

    public class ObjectAddedEventArgs : ObjectEventArgs
    {
        public ObjectAddedEventArgs(int nProjectHandle, Guid objectGuid, int nIndex, IPastedObject pastedObject) : base(nProjectHandle, objectGuid, nIndex) { PastedObject = pastedObject; }
        public IPastedObject PastedObject { get; }
    }

    public class ObjectAddingEventArgs : ObjectCancelEventArgs
    {
        public ObjectAddingEventArgs(int nProjectHandle, Guid parentObjectGuid, Guid objectGuid, IObject obj, string stName, int nIndex) : base(nProjectHandle, objectGuid, nIndex)
        { ParentObjectGuid = parentObjectGuid; Object = obj; Name = stName; }
        public Guid ParentObjectGuid { get; }
        public IObject Object { get; }
        public string Name { get; }
    }

    public class ObjectRemovingEventArgs : ObjectCancelEventArgs
    {
        public ObjectRemovingEventArgs(int nProjectHandle, Guid objectGuid, int nIndex) : base(nProjectHandle, objectGuid, nIndex) { }
    }

    public class ObjectRemovedEventArgs : EventArgs
    {
        public ObjectRemovedEventArgs(IMetaObject metaObject) { MetaObject = metaObject; }
        public IMetaObject MetaObject { get; }
    }

    public class ObjectRenamedEventArgs : ObjectEventArgs
    {
        public ObjectRenamedEventArgs(int nProjectHandle, Guid objectGuid, string stOldName, string stNewName) : base(nProjectHandle, objectGuid) { OldName = stOldName; NewName = stNewName; }
        public string OldName { get; }
        public string NewName { get; }
    }

    public class ObjectMovedEventArgs : ObjectEventArgs
    {
        public ObjectMovedEventArgs(int nProjectHandle, Guid objectGuid, Guid oldParentObjectGuid, int nOldIndex, Guid newParentObjectGuid, int nNewIndex) : base(nProjectHandle, objectGuid, nNewIndex)
        { OldParentObjectGuid = oldParentObjectGuid; OldIndex = nOldIndex; NewParentObjectGuid = newParentObjectGuid; NewIndex = nNewIndex; }
        public Guid OldParentObjectGuid { get; }
        public int OldIndex { get; }
        public Guid NewParentObjectGuid { get; }
        public int NewIndex { get; }
    }

    public class ObjectModifiedEventArgs : ObjectEventArgs
    {
        public ObjectModifiedEventArgs(int nProjectHandle, Guid objectGuid, object editor) : base(nProjectHandle, objectGuid) { Editor = editor; }
        public object Editor { get; }
    }

    public class ObjectSetEventArgs : EventArgs
    {
        public ObjectSetEventArgs(IMetaObject metaObject, bool bCommit, long nTimestamp, bool bModified, object editor)
        { MetaObject = metaObject; Commit = bCommit; Timestamp = nTimestamp; Modified = bModified; Editor = editor; }
        public IMetaObject MetaObject { get; }
        public bool Commit { get; }
        public long Timestamp { get; }
        public bool Modified { get; }
        public object Editor { get; }
    }

    public class ObjectPropertyEventArgs : ObjectEventArgs
    {
        public ObjectPropertyEventArgs(int nProjectHandle, Guid objectGuid, IObjectProperty oldProperty, IObjectProperty newProperty) : base(nProjectHandle, objectGuid)
        { OldProperty = oldProperty; NewProperty = newProperty; }
        public IObjectProperty OldProperty { get; }
        public IObjectProperty NewProperty { get; }
    }

    public class ObjectPropertyModifyingEventArgs : ObjectPropertyEventArgs
    {
        public ObjectPropertyModifyingEventArgs(int nProjectHandle, Guid objectGuid, IObjectProperty oldProperty, IObjectProperty newProperty) : base(nProjectHandle, objectGuid, oldProperty, newProperty) { }
        public Exception Exception { get; set; }
    }

    public class ProjectEventArgs : EventArgs
    {
        public ProjectEventArgs(int nProjectHandle) { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; }
    }

    /// <summary>Asks for the password of an encrypted project; a handler sets Password, null cancels.</summary>
    public class PromptEncryptionPasswordEventArgs : EventArgs
    {
        public PromptEncryptionPasswordEventArgs(Stream stream, string stStreamName, string stWorkingFolder) { Stream = stream; StreamName = stStreamName; WorkingFolder = stWorkingFolder; }
        public Stream Stream { get; }
        public string StreamName { get; }
        public string WorkingFolder { get; }
        public string Password { get; set; }
    }

    public class LossOfDataWarningEventArgs : ObjectEventArgs
    {
        public LossOfDataWarningEventArgs(int nProjectHandle, Guid objectGuid, Type objectType) : base(nProjectHandle, objectGuid) { ObjectType = objectType; }
        public Type ObjectType { get; }
    }

    public class LossOfDataWarningEventArgs2 : LossOfDataWarningEventArgs
    {
        public LossOfDataWarningEventArgs2(int nProjectHandle, Guid objectGuid, Type objectType) : base(nProjectHandle, objectGuid, objectType) { }
        public bool UpgradeProfile { get; set; }
        public bool UndoOperation { get; set; }
    }

    public class UnserializableDataErrorEventArgs : ObjectEventArgs
    {
        public UnserializableDataErrorEventArgs(int nProjectHandle, Guid objectGuid, Type objectType) : base(nProjectHandle, objectGuid) { ObjectType = objectType; }
        public Type ObjectType { get; }
    }

    public class UnserializableDataErrorEventArgs2 : UnserializableDataErrorEventArgs
    {
        public UnserializableDataErrorEventArgs2(int nProjectHandle, Guid objectGuid, Type objectType) : base(nProjectHandle, objectGuid, objectType) { }
        public bool UpgradeProfile { get; set; }
        public bool UndoOperation { get; set; }
    }

    public class UnknownDataWarningEventArgs : ObjectEventArgs
    {
        public UnknownDataWarningEventArgs(int nProjectHandle, Guid objectGuid) : base(nProjectHandle, objectGuid) { }
    }

    public delegate void ProjectClosedEventHandler(object sender, ProjectEventArgs e);
}
