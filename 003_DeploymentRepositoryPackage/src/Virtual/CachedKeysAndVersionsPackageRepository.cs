/*
 * Package flavour of the cached keys-and-versions repository, built from explicit arguments or
 * from a configuration, with a PackageHandler as its artifact handler and PackageBrowseData as its
 * browse data type.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using Deployment.Storage;
using System;

namespace Deployment.Repository.Package.Virtual
{
    public class CachedKeysAndVersionsPackageRepository : CachedKeysAndVersionsRepositoryBase<PackageKey, SemanticVersion, PackageBrowseData>, IPackageRepository
    {
        /// <summary>
        /// The check interval and proxy storage are passed to the base unchanged.
        /// </summary>
        public CachedKeysAndVersionsPackageRepository(string name, bool isPublic, IRepository<PackageKey, SemanticVersion> sourceRepository, IStorage proxyStorage, TimeSpan checkInterval, IEnvironment environment)
            : base(name, isPublic, sourceRepository, proxyStorage, checkInterval, environment)
        { }

        public CachedKeysAndVersionsPackageRepository(CachedKeysAndVersionsRepositoryConfiguration<PackageKey, SemanticVersion> configuration, IEnvironment environment)
            : base(configuration, environment)
        { }

        /// <summary>
        /// Null if ArtifactHandler is not a PackageHandler; CreateArtifactHandler below returns
        /// one.
        /// </summary>
        public PackageHandler PackageHandler => ArtifactHandler as PackageHandler;

        protected override IArtifactHandler<PackageKey, SemanticVersion> CreateArtifactHandler(IEnvironment environment)
        {
            return new PackageHandler(environment);
        }
    }
}
