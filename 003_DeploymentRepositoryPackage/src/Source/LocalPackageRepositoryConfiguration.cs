/*
 * Adds the name of the metadata storage, which LocalPackageRepository looks up in the configured
 * storages.
 */
using Deployment.Repository.Source;
using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package.Source
{
    public class LocalPackageRepositoryConfiguration : LocalRepositoryConfiguration<PackageKey, SemanticVersion>
    {
        public string MetadataStorage { get; set; }
    }
}
