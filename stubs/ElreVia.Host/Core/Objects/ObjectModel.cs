// Stand-in for the IDE host framework: the object model interfaces (objects, meta objects, properties).
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObject : IArchivable, ICloneable
    {
        IMetaObject MetaObject { get; set; }
        Guid Namespace { get; }
        IEmbeddedObject[] EmbeddedObjects { get; }
        bool CheckName(string stName);
        bool AcceptsChildObject(Type childObjectType);
        bool AcceptsParentObject(IObject parentObject);
        /// <summary>Returns 0 when the object accepts its parent and children, otherwise the number of faults.</summary>
        int CheckRelationships(IObject parentObject, IObject[] childObjects);
    }

    public interface IEmbeddedObject : IArchivable, ICloneable
    {
    }

    public interface IObjectProperty : IArchivable, ICloneable
    {
    }

    public interface IUnknownObject : IObject
    {
    }

    /// <summary>A folder; its children belong to the structured view it names.</summary>
    public interface IFolderObject : IObject
    {
        Guid StructuredViewGuid { get; }
    }

    public interface IOrderedSubObjects : IObject
    {
        int GetChildIndex(Guid childObjectGuid);
    }

    public interface IObjectMerger
    {
        void Merge(IObject sourceObject, int nTargetProjectHandle, Guid targetObjectGuid);
    }

    public interface IMergeableObject : IObject
    {
        IObjectMerger CreateMerger(IObject obj);
    }

    /// <summary>An object that is not saved with the project.</summary>
    public interface ITransientObject : IObject
    {
    }

    public interface IUniqueIdGenerator
    {
        void Reset();
        long GetNext(bool bMarkAsUsed);
        void Use(long nId);
        bool IsUsed(long nId);
        void RestoreFromString(string st);
        string StoreToString();
    }

    public interface ISVFoldersProperty : IObjectProperty
    {
        bool SetParentObject(Guid structuredViewGuid, Guid parentObjectGuid);
        Guid GetParentObject(Guid structuredViewGuid);
    }

    public interface IIncompleteDeserializationInfo
    {
        string Cancellation { get; }
        Type Type { get; }
        bool UnknownObject { get; }
        string UnknownSerializableValueName { get; }
        string Warning { get; }
    }

    public interface IMetaObjectStub
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        Guid ParentObjectGuid { get; }
        string Name { get; }
        Type ObjectType { get; }
        Type[] EmbeddedObjectTypes { get; }
        Guid[] SubObjectGuids { get; }
        int Index { get; }
        IObjectProperty[] Properties { get; }
        long TimeStamp { get; }
    }

    public interface IMetaObject : IMetaObjectStub, IArchivable, ICloneable
    {
        IObject Object { get; }
        Guid Namespace { get; }
        bool IsToModify { get; }
        bool IsObjectLoaded { get; }
        bool OrderedSubObjects { get; }
        void AddProperty(IObjectProperty property);
        IObjectProperty GetProperty(Guid propertyGuid);
        void RemoveProperty(Guid propertyGuid);
    }

    public interface IMetaObject8 : IMetaObject
    {
        bool DeserializedIncompletely { get; }
        IIncompleteDeserializationInfo IncompleteDeserializationInfo { get; }
        int ModificationCounter { get; }
        Guid ObjectTypeGuid { get; }
        IEnumerable<Guid> EmbeddedObjectTypeGuids { get; }
        IEnumerable<Guid> PropertyTypeGuids { get; }
        void ReplaceObject(IObject obj);
    }

    public interface ICompiledLibraryAmendableMetaObject
    {
        IMetaObject CloneWithAdditionalProperties(IEnumerable<IObjectProperty> properties);
    }

    /// <summary>A pasted object with its name and properties as read from the clipboard stream.</summary>
    public interface IPastedObject
    {
        string Name { get; }
        IObject Object { get; }
        IObjectProperty[] Properties { get; }
    }

    public interface IObjectRelationshipChecker
    {
        bool AcceptsChildObject(int nProjectHandle, IObject parentObject, Type childObjectType, Type[] embeddedObjectTypes);
        bool AcceptsChildObject(int nProjectHandle, IOrderedSubObjects parentObject, Type childObjectType, Type[] embeddedObjectTypes, int nIndex);
        bool AcceptsParentObject(int nProjectHandle, IObject obj, IObject parentObject);
        int CheckRelationships(IObject obj, IObject parentObject, IObject[] childObjects);
    }

    public interface IObjectNameConflictChecker
    {
        bool CheckNameConflict(int nProjectHandle, Guid parentObjectGuid, Guid namespaceGuid, IObject obj, string stName, out string stErrorMessage);
        void ChangeBaseName(Guid parentObjectGuid, Guid namespaceGuid, ref string stBaseName);
    }
}
