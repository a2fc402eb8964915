/*
 * Package flavour of the combined repository, built over several source repositories given
 * directly or through a configuration, with a PackageHandler for its artifacts.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using System.Collections.Generic;

namespace Deployment.Repository.Package.Virtual
{
    public class CombinedPackageRepository : CombinedRepositoryBase<PackageKey, SemanticVersion>, IPackageRepository
    {
        /// <summary>
        /// The source repositories are handed to the base as given.
        /// </summary>
        public CombinedPackageRepository(string name, bool isPublic, IEnumerable<IRepository<PackageKey, SemanticVersion>> sourceRepositories, IEnvironment environment)
            : base(name, isPublic, sourceRepositories, environment)
        { }

        public CombinedPackageRepository(CombinedRepositoryConfiguration<PackageKey, SemanticVersion> configuration, IEnvironment environment)
            : base(configuration, environment)
        { }

        /// <summary>
        /// Null when ArtifactHandler is not a PackageHandler; the override below creates one.
        /// </summary>
        public PackageHandler PackageHandler => ArtifactHandler as PackageHandler;

        protected override IArtifactHandler<PackageKey, SemanticVersion> CreateArtifactHandler(IEnvironment environment)
        {
            return new PackageHandler(environment);
        }
    }
}
