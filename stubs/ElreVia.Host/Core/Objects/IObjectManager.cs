// Stand-in for the IDE host framework: the object manager's interface (projects, their objects, undo, load
// and save). The host creates the implementing plug-in class as the system instance for this interface.
using System;
using System.IO;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObjectManager
    {
        int NewProject(string stWorkingFolder);
        int LoadProject(Stream stream, string stStreamName, string stWorkingFolder);
        void SaveProject(int nProjectHandle, Stream stream, string stStreamName);
        void CloseProject(int nProjectHandle);
        bool ExistsProject(int nProjectHandle);
        string GetWorkingFolder(int nProjectHandle);
        bool GetProfile(int nProjectHandle, out Profile profile, out string stProfileName);
        void FinishLoadProject(int nProjectHandle);
        bool IsLoadProjectFinished(int nProjectHandle, out int nObjectsRemaining);
        void EnableEncryption(int nProjectHandle, string stPassword);

        Guid[] GetAllObjects(int nProjectHandle);
        bool ExistsObject(int nProjectHandle, Guid objectGuid);
        IMetaObjectStub GetMetaObjectStub(int nProjectHandle, Guid objectGuid);
        IMetaObject GetObjectToRead(int nProjectHandle, Guid objectGuid);
        IMetaObject GetObjectToModify(int nProjectHandle, Guid objectGuid);
        void SetObject(IMetaObject metaObject, bool bCommit, object editor);
        string GetFullName(int nProjectHandle, Guid objectGuid);
        string GetUniqueName(int nProjectHandle, Guid parentObjectGuid, Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid);
        Guid AddObject(int nProjectHandle, Guid parentObjectGuid, Guid objectGuid, IObject obj, string stName);
        Guid AddObject(int nProjectHandle, Guid parentObjectGuid, Guid objectGuid, IObject obj, string stName, int nIndex);
        void RenameObject(int nProjectHandle, Guid objectGuid, string stNewName);
        void MoveObject(int nProjectHandle, Guid objectGuid, Guid newParentObjectGuid, int nNewIndex);
        void RemoveObject(int nProjectHandle, Guid objectGuid);

        bool ExistsAuxiliaryFileEntry(int nProjectHandle, string stName);
        string[] GetAuxiliaryFileEntries(int nProjectHandle);
        void GetAuxiliaryFileEntry(int nProjectHandle, string stName, Stream writableStream);
        void PutAuxiliaryFileEntry(int nProjectHandle, string stName, Stream readableStream);

        IUndoManager GetUndoManager(int nProjectHandle);
        IStructuredView GetStructuredView(int nProjectHandle, Guid structuredViewGuid);
        IProjectStructure GetProjectStructure(int nProjectHandle);
        IObjectRelationshipChecker ObjectRelationshipChecker { get; }
        IObjectFactoryManager ObjectFactoryManager { get; }

        event EventHandler<ObjectEventArgs> ObjectAdded;
        event EventHandler<ObjectRenamedEventArgs> ObjectRenamed;
        event EventHandler<ObjectMovedEventArgs> ObjectMoved;
        event EventHandler<ObjectRemovedEventArgs> ObjectRemoved;
        event EventHandler<ObjectModifiedEventArgs> ObjectModified;
        event EventHandler<ProjectEventArgs> ProjectDirtyChanged;
        event EventHandler<ProjectEventArgs> ProjectSaving;
        event EventHandler<ProjectEventArgs> ProjectClosing;
        event ProjectClosedEventHandler ProjectClosed;
        event EventHandler<PromptEncryptionPasswordEventArgs> PromptEncryptionPassword;
    }
}
