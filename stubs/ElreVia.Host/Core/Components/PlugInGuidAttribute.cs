// Stand-in for the IDE host framework: the GUID that makes an assembly a plug-in.
using System;
using System.Reflection;

namespace PELTELOR.ElreVia.Core.Components
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PlugInGuidAttribute : Attribute
    {
        public PlugInGuidAttribute(string stGuid) { Guid = new Guid(stGuid); }

        public Guid Guid { get; }

        public static PlugInGuidAttribute FromAssembly(Assembly assembly) =>
            (PlugInGuidAttribute)GetCustomAttribute(assembly, typeof(PlugInGuidAttribute));
    }
}
