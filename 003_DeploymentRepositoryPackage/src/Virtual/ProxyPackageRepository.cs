/*
 * Package flavour of the proxy repository, over a source repository and a proxy storage, with an
 * update interval and a scheduler. Both constructors pass the name package and the JSON converters
 * that PackageBrowseData requires to the base. Browse data is built by filling a new
 * PackageBrowseData through the PackageHandler, either from a repository metadata download or from
 * stored object content.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using Deployment.Storage;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Newtonsoft.Json.Converters;
using System;

namespace Deployment.Repository.Package.Virtual
{
    public class ProxyPackageRepository : ProxyRepositoryBase<PackageKey, SemanticVersion, PackageBrowseData>, IPackageRepository
    {
        public ProxyPackageRepository(string name, bool isPublic, IRepository<PackageKey, SemanticVersion> sourceRepository, IStorage proxyStorage, TimeSpan updateInterval, IEnvironment environment, IUpdateScheduler updateScheduler)
            : base(name, isPublic, sourceRepository, proxyStorage, updateInterval, environment, updateScheduler, "package", true, PackageBrowseData.RequiredJsonConverters)
        { }

        public ProxyPackageRepository(ProxyRepositoryConfiguration<PackageKey, SemanticVersion> configuration, IEnvironment environment, IUpdateScheduler updateScheduler)
            : base(configuration, environment, updateScheduler, "package", true, PackageBrowseData.RequiredJsonConverters)
        { }

        public PackageHandler PackageHandler => ArtifactHandler as PackageHandler;

        protected override IArtifactHandler<PackageKey, SemanticVersion> CreateArtifactHandler(IEnvironment environment)
        {
            return new PackageHandler(environment);
        }

        protected override PackageBrowseData ExtractBrowseDataFromRepo(PackageKey key, SemanticVersion version, RepositoryMetadataDownload download)
        {
            // If PackageHandler is null, the fill step is skipped and the browse data holds only
            // what its constructor sets from key and version.
            return ExtractBrowseData(key, version, data => PackageHandler?.FillBrowseData(data, download));
        }

        protected override PackageBrowseData ExtractBrowseDataFromStorage(PackageKey key, SemanticVersion version, StorageObjectContent objectContent)
        {
            // Same as above, but reads from content already in storage.
            return ExtractBrowseData(key, version, data => PackageHandler?.FillBrowseData(data, objectContent));
        }

        private PackageBrowseData ExtractBrowseData(PackageKey key, SemanticVersion version, Action<PackageBrowseData> fillBrowseData)
        {
            var data = new PackageBrowseData(key, version);
            // The fill action runs before returning, so callers receive filled or
            // key-and-version-only data, never null.
            fillBrowseData?.Invoke(data);
            return data;
        }
    }
}
