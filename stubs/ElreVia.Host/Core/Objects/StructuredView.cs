// Stand-in for the IDE host framework: structured views (the folder trees shown to the user), their
// nodes, paste arguments and the service that picks the view of a root object type.
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface ISVNode
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        string Name { get; }
        Type ObjectType { get; }
        bool IsFolder { get; }
        int Index { get; }
        ISVNode Parent { get; }
        ISVNode[] Children { get; }
        int ChildCount { get; }
        ISVNode GetChild(int nIndex);
        IStructuredView StructuredView { get; }
    }

    public interface IStructuredView
    {
        Guid StructuredViewGuid { get; }
        int ProjectHandle { get; }
        ISVNode[] Children { get; }
        ISVNode GetNode(Guid objectGuid);
        void Remove(ISVNode[] nodes);
    }

    public interface IStructuredViewDeterminator
    {
        Guid GetStructuredViewGuidForRootObjectType(Type objectType);
    }

    public class SVNodesCopyingEventArgs : EventArgs
    {
        public SVNodesCopyingEventArgs(int nProjectHandle, IList<Guid> objectGuids) { ProjectHandle = nProjectHandle; ObjectGuids = objectGuids; }
        public int ProjectHandle { get; }
        /// <summary>The objects to copy; handlers may remove or add GUIDs.</summary>
        public IList<Guid> ObjectGuids { get; }
    }

    public interface ISVInterceptionProvider2
    {
        void RaiseNodesCopying(IStructuredView structuredView, SVNodesCopyingEventArgs e);
    }

    public class PasteConflict
    {
        public PasteConflict(string stName, Guid existingObjectGuid, Guid newParentSVNodeGuid, Guid newObjectGuid, IObject newObject, IObjectProperty[] newProperties, object internalData)
        { Name = stName; ExistingObjectGuid = existingObjectGuid; NewParentSVNodeGuid = newParentSVNodeGuid; NewObjectGuid = newObjectGuid; NewObject = newObject; NewProperties = newProperties; InternalData = internalData; }
        public string Name { get; }
        public Guid ExistingObjectGuid { get; }
        public Guid NewParentSVNodeGuid { get; }
        public Guid NewObjectGuid { get; }
        public IObject NewObject { get; }
        public IObjectProperty[] NewProperties { get; }
        public object InternalData { get; }
    }

    public class StructuredViewPasteNodeEventArgs : EventArgs
    {
        public StructuredViewPasteNodeEventArgs(string stName, Guid parentSVNodeGuid, Guid objectGuid, IObject obj, IObjectProperty[] properties, Exception exception)
        { Name = stName; ParentSVNodeGuid = parentSVNodeGuid; ObjectGuid = objectGuid; Object = obj; Properties = properties; Exception = exception; }
        public string Name { get; }
        public Guid ParentSVNodeGuid { get; }
        public Guid ObjectGuid { get; }
        public IObject Object { get; }
        public IObjectProperty[] Properties { get; }
        public Exception Exception { get; }
    }

    public class StructuredViewPasteConflictEventArgs : EventArgs
    {
        readonly bool[] _overwrite;
        public StructuredViewPasteConflictEventArgs(PasteConflict[] conflicts) { Conflicts = conflicts; _overwrite = new bool[conflicts.Length]; }
        public PasteConflict[] Conflicts { get; }
        public bool Cancel { get; set; }
        public bool GetOverwriteFlag(int nIndex) => _overwrite[nIndex];
        public void SetOverwriteFlag(int nIndex, bool bOverwrite) => _overwrite[nIndex] = bOverwrite;
    }

    public class StructuredViewPasteSkipEventArgs : EventArgs
    {
        public StructuredViewPasteSkipEventArgs(IEnumerable<string> objectNames) { ObjectNames = objectNames; }
        public IEnumerable<string> ObjectNames { get; }
    }

    public delegate void StructuredViewPasteNodeEventHandler(object sender, StructuredViewPasteNodeEventArgs e);
    public delegate void StructuredViewPasteConflictEventHandler(object sender, StructuredViewPasteConflictEventArgs e);
    public delegate void StructuredViewPasteSkipEventHandler(object sender, StructuredViewPasteSkipEventArgs e);
}
