/*
 * Package flavour of the redirected repository over a source repository, with a PackageHandler for
 * its artifacts.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using System;
using System.Threading.Tasks;

namespace Deployment.Repository.Package.Virtual
{
    public class RedirectedPackageRepository : RedirectedRepositoryBase<PackageKey, SemanticVersion>, IPackageRepository
    {
        /// <summary>
        /// The selector receives a key and version and returns a Redirection task; it is passed to
        /// the base unchanged.
        /// </summary>
        public RedirectedPackageRepository(string name, bool isPublic, IRepository<PackageKey, SemanticVersion> sourceRepository, Func<PackageKey, SemanticVersion, Task<Redirection>> asyncSelector, IEnvironment environment)
            : base(name, isPublic, sourceRepository, asyncSelector, environment)
        { }

        public RedirectedPackageRepository(RedirectedRepositoryConfiguration<PackageKey, SemanticVersion> configuration, IEnvironment environment)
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
