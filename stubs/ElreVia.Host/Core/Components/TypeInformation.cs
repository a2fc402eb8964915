// Stand-in for the IDE host framework: the type information of the active plug-ins' classes and the
// component that owns a type.
using System;

namespace PELTELOR.ElreVia.Core.Components
{
    public abstract class OwningComponent
    {
    }

    public class OwningPlugInComponent : OwningComponent
    {
        internal OwningPlugInComponent(PlugInInformation plugInInfo) { PlugInInfo = plugInInfo; }
        public PlugInInformation PlugInInfo { get; }
        public PlugInName PlugInName => PlugInInfo.Name;
    }

    public class TypeInformation
    {
        internal TypeInformation(Type type, Guid typeGuid, OwningComponent owningComponent) { Type = type; TypeGuid = typeGuid; OwningComponent = owningComponent; }
        public Type Type { get; }
        public Guid TypeGuid { get; }
        public OwningComponent OwningComponent { get; }
    }
}
