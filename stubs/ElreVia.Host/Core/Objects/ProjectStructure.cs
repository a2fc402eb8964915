// Stand-in for the IDE host framework: the project structure (a tree of IPSNodes per project), its change
// records, virtual nodes for multiple additions, paste arguments and events.
using System;
using System.Collections.Generic;
using System.IO;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IPSNode
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        Type ObjectType { get; }
        Type[] EmbeddedObjectTypes { get; }
        IPSNode ParentNode { get; }
        int Index { get; }
        bool IsFolder { get; }
        bool OrderedSubObjects { get; }
        int GetLevel();
        IPSNode[] GetNodes();
        string GetName(bool bResolveLocalizedDisplayName);
        string[] GetNamePath();
        string GetFullName();
        string GetDottedFullName();
        void Rename(string stNewName);
        IPSNode AddNode(Guid objectGuid, IObject obj, string stName, int nIndex);
        IPSNode AddNodeUnchecked(Guid objectGuid, IObject obj, string stName, int nIndex);
        IObject GetObject(bool bToModify);
        void Export(out byte[] metaObjectData, out byte[] objectData);
        void Export(Stream metaObjectStream, Stream objectStream, Guid archiveWriterGuid);
        void Remove();
        void RemoveWithoutParentCheck();
        string GetUniqueName(Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid);
        void Move(IPSNode newParentNode, int nNewIndex);
        bool CanPasteFromStream(Stream stream);
        bool CanPasteFromStream(Stream stream, Guid archiveReaderGuid);
        bool CanPasteFromStream(IPSObjectStream objectStream);
        void PasteFromStream(Stream stream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler);
        void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler);
        void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler);
        void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling);
        void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling);
    }

    public enum PSChangeAction { Add, Remove, Move, Rename, Modify, OpenNodeEditor = Modify, Removing, RemoveObject = Remove }

    public interface IPSChange
    {
        PSChangeAction Action { get; }
        IPSNode AffectedNode { get; }
    }

    public interface IPSAdd : IPSChange { IPastedObject PastedObject { get; } }
    public interface IPSRemove : IPSChange { IObject Object { get; } }
    public interface IPSMove : IPSChange { IPSNode OldParentNode { get; } int OldIndex { get; } IPSNode NewParentNode { get; } int NewIndex { get; } }
    public interface IPSRename : IPSChange { string OldName { get; } string NewName { get; } }
    public interface IPSModify : IPSChange { object Editor { get; } }

    /// <summary>Copied objects, read from or written to a stream.</summary>
    public interface IPSObjectStream
    {
        void Read(Stream stream, Guid archiveReaderGuid);
    }

    public interface IVirtualPSNode
    {
        Guid ObjectGuid { get; }
        Type ObjectType { get; }
        string Name { get; }
        IEnumerable<IVirtualPSNode> ChildNodes { get; }
        IObject GetObject();
        IObjectProperty[] GetProperties();
    }

    public interface IVirtualPSRoot<TVirtualPSNode> where TVirtualPSNode : IVirtualPSNode
    {
        IPSNode Parent { get; }
        TVirtualPSNode Node { get; }
    }

    public interface IVirtualPSNodeAdditionResult<TVirtualPSNode> where TVirtualPSNode : IVirtualPSNode
    {
        IPSNode RealNode { get; }
        TVirtualPSNode VirtualNode { get; }
        Exception ExceptionDuringAddition { get; }
        ICollection<Exception> ExceptionsDuringEvents { get; }
    }

    public enum ObjectAdditionProgressType { ObjectAddedToPstructure, ChildrenAdded, EventsCalled }

    public delegate void ObjectAdditionProgressHandler<TVirtualPSNode>(TVirtualPSNode virtualPSNode, Guid parentGuid, Guid newGuid, ObjectAdditionProgressType type);

    public delegate void ObjectWasAddedHandler<TVirtualPSNode>(TVirtualPSNode virtualPSNode, Guid parentGuid, Guid newGuid);

    public enum PasteFolderHandling { Move, Merge }

    public class PSStartEventArgs : EventArgs
    {
        public PSStartEventArgs(int nProjectHandle) { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; }
    }

    public class PSStartEventArgs2 : PSStartEventArgs
    {
        public PSStartEventArgs2(int nProjectHandle, TransactionContext context) : base(nProjectHandle) { Context = context; }
        public TransactionContext Context { get; }
    }

    public class PSChangedEventArgs : EventArgs
    {
        public PSChangedEventArgs(int nProjectHandle, IPSChange[] changes) { ProjectHandle = nProjectHandle; Changes = changes; }
        public int ProjectHandle { get; }
        public IPSChange[] Changes { get; }
    }

    public class PSChangedEventArgs2 : PSChangedEventArgs
    {
        public PSChangedEventArgs2(int nProjectHandle, IPSChange[] changes) : base(nProjectHandle, changes) { }
    }

    public class PSChangedEventArgs3 : PSChangedEventArgs2
    {
        public PSChangedEventArgs3(int nProjectHandle, IPSChange[] changes, TransactionContext context) : base(nProjectHandle, changes) { Context = context; }
        public TransactionContext Context { get; }
    }

    public class PSAbortEventArgs : EventArgs
    {
        public PSAbortEventArgs(int nProjectHandle, bool bRollback) { ProjectHandle = nProjectHandle; Rollback = bRollback; }
        public int ProjectHandle { get; }
        public bool Rollback { get; }
    }

    public class PSQueryRollbackEventArgs : EventArgs
    {
        public PSQueryRollbackEventArgs(PSChangedEventArgs2 changes) { Changes = changes; }
        public PSChangedEventArgs2 Changes { get; }
        public bool Rollback { get; set; }
    }

    public class PSNodeEventArgs : EventArgs
    {
        public PSNodeEventArgs(IPSNode node) { Node = node; }
        public IPSNode Node { get; }
    }

    public class PSPasteEventArgs : EventArgs
    {
        public PSPasteEventArgs(string stName, IPSNode parentNode, Guid objectGuid, IObject obj, IObjectProperty[] properties, Exception exception)
        { Name = stName; ParentNode = parentNode; ObjectGuid = objectGuid; Object = obj; Properties = properties; Exception = exception; }
        public string Name { get; }
        public IPSNode ParentNode { get; }
        public Guid ObjectGuid { get; }
        public IObject Object { get; }
        public IObjectProperty[] Properties { get; }
        public Exception Exception { get; }
    }

    public class PSPasteConflict
    {
        public PSPasteConflict(string stName, IPSNode existingNode, IPSNode newParentNode, Guid newObjectGuid, IObject newObject, IObjectProperty[] newProperties, object internalData)
        { Name = stName; ExistingNode = existingNode; NewParentNode = newParentNode; NewObjectGuid = newObjectGuid; NewObject = newObject; NewProperties = newProperties; InternalData = internalData; }
        public string Name { get; }
        public IPSNode ExistingNode { get; }
        public IPSNode NewParentNode { get; }
        public Guid NewObjectGuid { get; }
        public IObject NewObject { get; }
        public IObjectProperty[] NewProperties { get; }
        public object InternalData { get; }
        public bool Overwrite { get; set; }
    }

    public class PSPasteConflictEventArgs : EventArgs
    {
        public PSPasteConflictEventArgs(PSPasteConflict[] conflicts) { Conflicts = conflicts; }
        public PSPasteConflict[] Conflicts { get; }
        public bool Cancel { get; set; }
        public bool GetOverwriteFlag(int nIndex) => Conflicts[nIndex].Overwrite;
        public void SetOverwriteFlag(int nIndex, bool bOverwrite) => Conflicts[nIndex].Overwrite = bOverwrite;
    }

    public class PSPasteSkipEventArgs : EventArgs
    {
        public PSPasteSkipEventArgs(IEnumerable<string> objectNames) { ObjectNames = objectNames; }
        public IEnumerable<string> ObjectNames { get; }
    }

    public interface IProjectStructure
    {
        int ProjectHandle { get; }
        IPSNode[] GetNodes();
        IPSNode FindNode(Guid objectGuid, bool bRecursive);
        IPSNode AddNode(Guid objectGuid, IObject obj, string stName);
        IPSNode AddNodeUnchecked(Guid objectGuid, IObject obj, string stName);
        string GetUniqueName(Guid namespaceGuid, string stBaseName, out Guid conflictingObjectGuid);
        IPSNode[] GetAllNodes();
        void RemoveNodes(IPSNode[] nodes);
        void CopyToStream(IPSNode[] nodes, Stream stream, bool bRecursive);
        bool CanPasteFromStream(Stream stream);
        void PasteFromStream(Stream stream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler);
        event EventHandler<PSStartEventArgs> ChangeStarted;
        event EventHandler<PSChangedEventArgs> Changed;
    }

    public interface IProjectStructure2 : IProjectStructure
    {
        IVirtualPSRoot<TVirtualPSNode> CreateVirtualPSRoot<TVirtualPSNode>(IPSNode parent, TVirtualPSNode node) where TVirtualPSNode : IVirtualPSNode;
        IVirtualPSNode CreateVirtualPSNode(Guid objectGuid, Type objectType, string stName, IEnumerable<IVirtualPSNode> childNodes, IObject obj, IObjectProperty[] properties);
        IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>> AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots, ObjectWasAddedHandler<TVirtualPSNode> creationHandler) where TVirtualPSNode : IVirtualPSNode;
    }

    public interface IProjectStructure3 : IProjectStructure2
    {
        IPSObjectStream CreateObjectStream();
        bool CanPasteFromStream(IPSObjectStream objectStream);
        void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler);
        void CopyToStream(IPSNode[] nodes, Stream stream, Guid archiveWriterGuid, bool bRecursive, EventHandler<PSNodeEventArgs> progressHandler);
        bool CanPasteFromStream(Stream stream, Guid archiveReaderGuid);
        void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler);
    }

    public interface IProjectStructure9 : IProjectStructure3
    {
        IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>> AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots, ObjectAdditionProgressHandler<TVirtualPSNode> creationHandler) where TVirtualPSNode : IVirtualPSNode;
        IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>> AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots, ObjectAdditionProgressHandler<TVirtualPSNode> creationHandler, bool setPastedObject) where TVirtualPSNode : IVirtualPSNode;
        IEnumerable<IVirtualPSNodeAdditionResult<TVirtualPSNode>> AddMultipleObjects<TVirtualPSNode>(IEnumerable<IVirtualPSRoot<TVirtualPSNode>> roots, ObjectAdditionProgressHandler<TVirtualPSNode> creationHandler, bool setPastedObject, ActionContext context) where TVirtualPSNode : IVirtualPSNode;
        void PasteFromStream(IPSObjectStream objectStream, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling);
        void PasteFromStream(Stream stream, Guid archiveReaderGuid, EventHandler<PSPasteEventArgs> progressHandler, EventHandler<PSPasteConflictEventArgs> conflictHandler, EventHandler<PSPasteSkipEventArgs> skipHandler, PasteFolderHandling pasteFolderHandling);
        void CopyToStream(IPSNode[] nodes, Stream stream, Guid archiveWriterGuid, Profile profile, string stProfileName, bool bRecursive, EventHandler<PSNodeEventArgs> progressHandler, IArchiveReporter archiveReporter);
        event EventHandler<PSStartEventArgs> TransactionStarted;
        event EventHandler<PSChangedEventArgs> TransactionCompleted;
        event EventHandler<PSQueryRollbackEventArgs> QueryRollback;
        event EventHandler<PSAbortEventArgs> TransactionAborted;
    }
}
