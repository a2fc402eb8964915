// Stand-in for the IDE host framework: the type GUID by which the component manager creates a class.
using System;

namespace PELTELOR.ElreVia.Core.Components
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Delegate, Inherited = false)]
    public sealed class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string stGuid) { Guid = new Guid(stGuid); }

        public Guid Guid { get; }

        public static TypeGuidAttribute FromType(Type type) =>
            type == null ? null : (TypeGuidAttribute)GetCustomAttribute(type, typeof(TypeGuidAttribute), false);

        public static TypeGuidAttribute FromObject(object obj) => FromType(obj?.GetType());
    }
}
