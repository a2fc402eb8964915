/*
 * Registers a package-specific factory for each repository kind with the shared builder base. A
 * configuration entry of a kind is bound to that kind's configuration type and turned into a
 * package repository. The base is set up with the "package" name and the environment, and each
 * factory receives the bound configuration and the environment.
 */
using Deployment.Common;
using Deployment.Repository.Package.Source;
using Deployment.Repository.Package.Virtual;
using Deployment.Repository.Source;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Configuration;

namespace Deployment.Repository.Package
{
    /// <summary>
    /// Builds the package repositories of the "packagerepositories" section, by kind: Local,
    /// Remote, Cached, CachedKeysAndVersions, Combined, Proxy, Redirected, Reduced.
    /// </summary>
    public class PackageRepositoryBuilder : RepositoryBuilderBase<PackageKey, SemanticVersion, IPackageRepository>
    {
        /// <summary>
        /// The update scheduler is optional and reaches only the Proxy repository; with the default
        /// null, Proxy repositories get null.
        /// </summary>
        public PackageRepositoryBuilder(IConfiguration configuration, IEnvironment environment, IUpdateScheduler updateScheduler = null)
            : base(configuration, "package", environment)
        {
            // Local alone uses a package-specific configuration type; every other kind uses the
            // generic configuration for package keys and semantic versions.
            Use<LocalPackageRepositoryConfiguration>("Local", (c, env) => new LocalPackageRepository(c, env));
            Use<RemoteRepositoryConfiguration<PackageKey, SemanticVersion>>("Remote", (c, env) => new RemotePackageRepository(c, env));
            Use<CachedRepositoryConfiguration<PackageKey, SemanticVersion>>("Cached", (c, env) => new CachedPackageRepository(c, env));
            Use<CachedKeysAndVersionsRepositoryConfiguration<PackageKey, SemanticVersion>>("CachedKeysAndVersions", (c, env) => new CachedKeysAndVersionsPackageRepository(c, env));
            Use<CombinedRepositoryConfiguration<PackageKey, SemanticVersion>>("Combined", (c, env) => new CombinedPackageRepository(c, env));
            Use<ProxyRepositoryConfiguration<PackageKey, SemanticVersion>>("Proxy", (c, env) => new ProxyPackageRepository(c, env, updateScheduler));
            Use<RedirectedRepositoryConfiguration<PackageKey, SemanticVersion>>("Redirected", (c, env) => new RedirectedPackageRepository(c, env));
            Use<ReducedRepositoryConfiguration<PackageKey, SemanticVersion>>("Reduced", (c, env) => new ReducedPackageRepository(c, env));
        }
    }
}
