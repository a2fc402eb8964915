// Stand-in for the IDE host framework: the version a profile demands of a plug-in.
using System;

namespace PELTELOR.ElreVia.Core.Components
{
    public abstract class VersionConstraint
    {
    }

    public class ExactVersionConstraint : VersionConstraint
    {
        public ExactVersionConstraint(Version version) { Version = version; }
        public Version Version { get; }
    }
}
