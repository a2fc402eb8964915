// Stand-in for the IDE host framework: project sources and converters, progress callbacks, missing type information.
using System;
using System.Collections.Generic;
using System.IO;

namespace PELTELOR.ElreVia.Core.Objects
{
    [Flags]
    public enum ProjectSourceFlags { None = 0, Lazy = 1, Temporary = 2, Persistent = 4 }

    public interface IProjectSourceNode
    {
        Guid ObjectGuid { get; }
        string Name { get; }
        Type ObjectType { get; }
        Type[] EmbeddedObjectTypes { get; }
        IProjectSourceNode Parent { get; }
        IEnumerable<IProjectSourceNode> ChildNodes { get; }
        bool Accessed { get; }
        IObjectProperty[] GetProperties();
        IObject GetObject();
        void MarkAsTaken();
    }

    public class ObjectTakeOverRequiredEventArgs : EventArgs
    {
        public ObjectTakeOverRequiredEventArgs(IProjectSourceNode node) { Node = node; }
        public IProjectSourceNode Node { get; }
    }

    /// <summary>Objects that a project takes over from another source (e.g. a converter), possibly lazily.</summary>
    public interface IProjectSource : IDisposable
    {
        ProjectSourceFlags Flags { get; }
        IEnumerable<IProjectSourceNode> RootObjects { get; }
        IProjectSourceNode this[Guid objectGuid] { get; }
        bool HasUntakenObjects { get; }
        bool PushOneUntakenObject();
        event EventHandler<ObjectTakeOverRequiredEventArgs> ObjectTakeOverRequired;
    }

    public enum ProjectConversionResult { Success, ErrorWrongFormat, ErrorWrongPassword }

    public interface IProjectConverter
    {
        ProjectConversionResult Import(int nProjectHandle, Stream stream, string stStreamName);
    }

    public enum ProjectCompressionLevel { Disabled, Fast, Maximum }

    public interface IProgressCallback
    {
        bool Abortable { get; set; }
        bool Aborting { get; }
        void NextTask(string stTask, int nItemsTotal, string stItemsUnit);
        void TaskProgress(string stItem);
        void Finish();
    }

    [Serializable]
    public class MissingTypeInformation
    {
        public Guid MissingTypeGuid { get; set; }
        public string OwningPackageId { get; set; }
        public string OwningPackageName { get; set; }
        public Version OwningPackageVersion { get; set; }
    }

    [Serializable]
    public class MissingTypeInformation2
    {
        public MissingTypeInformation2(Guid missingTypeGuid, string stTypeName, Version typeVersion, string stOwningPackageId, string stOwningPackageName, Version owningPackageVersion)
        {
            MissingTypeGuid = missingTypeGuid; TypeName = stTypeName; TypeVersion = typeVersion;
            OwningPackageId = stOwningPackageId; OwningPackageName = stOwningPackageName; OwningPackageVersion = owningPackageVersion;
        }
        public Guid MissingTypeGuid { get; }
        public string TypeName { get; }
        public Version TypeVersion { get; }
        public string OwningPackageId { get; }
        public string OwningPackageName { get; }
        public Version OwningPackageVersion { get; }
    }
}
