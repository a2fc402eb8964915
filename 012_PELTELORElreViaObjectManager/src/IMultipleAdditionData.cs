/*
 * Declares what an object queued for multiple addition exposes: its parent, expected Guid, name,
 * type, object, properties, pasted source and index. It also has callbacks for each stage, namely
 * added (with its actual Guid), merged, children added, loaded and events called, plus callbacks
 * for exceptions during addition or events.
 */
using System;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
    internal interface IMultipleAdditionData
    {
        ParentInfo GetParentInfo();
        Guid ExpectedGuid { get; }
        string Name { get; }
        Type ObjectType { get; }
        PELTELOR.ElreVia.Core.Objects.IObject GetObject();
        IObjectProperty[] GetProperties();
        IPastedObject PastedObject { get; }
        int Index { get; }
        void WasAdded(Guid actualGuid);
        void WasMerged(Guid mergeTarget);
        void ChildrenAdded();
        void Loaded();
        void EventsCalled();
        void ExceptionDuringAddition(Exception ex);
        void ExceptionDuringEvent(Exception ex);
    }
}
