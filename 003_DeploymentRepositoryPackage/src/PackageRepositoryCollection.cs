/*
 * Exposes configured package repositories as a collection. The base takes the configuration and
 * storage setup, and the factory passed to it makes a PackageRepositoryBuilder for a
 * configuration, capturing the environment and the optional update scheduler given here.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Storage;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Configuration;

namespace Deployment.Repository.Package
{
    /// <summary>
    /// The public package repositories of a configuration, built once by <see cref="PackageRepositoryBuilder"/>.
    /// </summary>
    public class PackageRepositoryCollection : ConfigurationBasedRepositoryCollectionBase<IPackageRepository, PackageKey, SemanticVersion>, IPackageRepositoryCollection
    {
        public PackageRepositoryCollection(IConfiguration configuration, Action<StorageBuilder> configureStorages, IEnvironment environment, IUpdateScheduler updateScheduler = null)
            : base(configuration, configureStorages, c => new PackageRepositoryBuilder(c, environment, updateScheduler))
        { }
    }
}
