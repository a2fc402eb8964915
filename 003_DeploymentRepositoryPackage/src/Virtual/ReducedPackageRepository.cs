/*
 * Package flavour of the reduced repository over a source repository, with a PackageHandler for
 * its artifacts.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using System;
using System.Threading.Tasks;

namespace Deployment.Repository.Package.Virtual
{
    public class ReducedPackageRepository : ReducedRepositoryBase<PackageKey, SemanticVersion>, IPackageRepository
    {
        /// <summary>
        /// The predicate receives a key and version and returns a task of bool; it goes to the base
        /// unchanged.
        /// </summary>
        public ReducedPackageRepository(string name, bool isPublic, IRepository<PackageKey, SemanticVersion> sourceRepository, Func<PackageKey, SemanticVersion, Task<bool>> predicate, IEnvironment environment)
            : base(name, isPublic, sourceRepository, predicate, environment)
        { }

        public ReducedPackageRepository(ReducedRepositoryConfiguration<PackageKey, SemanticVersion> configuration, IEnvironment environment)
            : base(configuration, environment)
        { }

        /// <summary>
        /// Null when ArtifactHandler is not a PackageHandler; the override below supplies one.
        /// </summary>
        public PackageHandler PackageHandler => ArtifactHandler as PackageHandler;

        protected override IArtifactHandler<PackageKey, SemanticVersion> CreateArtifactHandler(IEnvironment environment)
        {
            return new PackageHandler(environment);
        }
    }
}
