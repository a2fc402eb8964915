// Stand-in for the IDE host framework: marks a class whose single instance the host creates for a system interface.
using System;

namespace PELTELOR.ElreVia.Core.Components
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SystemInterfaceAttribute : Attribute
    {
        public SystemInterfaceAttribute(string stInterface) { Interface = stInterface; }

        public string Interface { get; }
    }
}
