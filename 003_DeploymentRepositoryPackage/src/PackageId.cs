/*
 * Names one package version as a package key plus a semantic version.
 */
using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package
{
    public class PackageId : ArtifactId<PackageKey, SemanticVersion>
    {
        public PackageId(PackageKey key, SemanticVersion version) : base(key, version) { }
    }
}
