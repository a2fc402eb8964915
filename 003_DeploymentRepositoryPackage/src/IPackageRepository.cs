/*
 * A repository of packages keyed by PackageKey and versioned by SemanticVersion, which also
 * exposes its PackageHandler.
 */
using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package
{
    public interface IPackageRepository : IRepository<PackageKey, SemanticVersion>
    {
        PackageHandler PackageHandler { get; }
    }
}
