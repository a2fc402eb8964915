// Stand-in for the IDE host framework: the version a profile demands of a plug-in.
using System;

namespace PELTELOR.ElreVia.Core.Components
{
    public abstract class VersionConstraint
    {
        /// <summary>The version among these that the constraint chooses, or null.</summary>
        public virtual Version FindVersionFast(Version[] versions) => null;
    }

    public class ExactVersionConstraint : VersionConstraint
    {
        public ExactVersionConstraint(Version version) { Version = version; }
        public Version Version { get; }
        public override Version FindVersionFast(Version[] versions) => Array.Find(versions, v => v == Version);
    }
}
