// Stand-in for the IDE host framework: a plug-in's identity (GUID and version).
using System;

namespace PELTELOR.ElreVia.Core.Components
{
    public class PlugInName
    {
        public PlugInName(Guid guid, Version version) { Guid = guid; Version = version; }

        public Guid Guid { get; }
        public Version Version { get; }

        public override bool Equals(object obj) => obj is PlugInName n && n.Guid == Guid && Equals(n.Version, Version);
        public override int GetHashCode() => Guid.GetHashCode();
        public override string ToString() => $"{Guid} {Version}";
    }
}
