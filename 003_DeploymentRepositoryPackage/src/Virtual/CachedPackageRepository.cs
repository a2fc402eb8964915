/*
 * Package flavour of the cached repository, which takes a source repository and a cache storage,
 * or a configuration, and creates a PackageHandler for its artifacts.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using Deployment.Storage;

namespace Deployment.Repository.Package.Virtual
{
    public class CachedPackageRepository : CachedRepositoryBase<PackageKey, SemanticVersion>, IPackageRepository
    {
        public CachedPackageRepository(string name, bool isPublic, IRepository<PackageKey, SemanticVersion> sourceRepository, IStorage cacheStorage, IEnvironment environment)
            : base(name, isPublic, sourceRepository, cacheStorage, environment)
        { }

        public CachedPackageRepository(CachedRepositoryConfiguration<PackageKey, SemanticVersion> configuration, IEnvironment environment)
            : base(configuration, environment)
        { }

        /// <summary>
        /// Yields null when ArtifactHandler is not a PackageHandler, for instance if a subclass
        /// overrides CreateArtifactHandler.
        /// </summary>
        public PackageHandler PackageHandler => ArtifactHandler as PackageHandler;

        protected override IArtifactHandler<PackageKey, SemanticVersion> CreateArtifactHandler(IEnvironment environment)
        {
            return new PackageHandler(environment);
        }
    }
}
