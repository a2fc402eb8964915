/*
 * Acts as the one handler of package artifacts. Key and version work is forwarded to one shared
 * bare handler, and content and metadata work goes to three handlers that each instance builds
 * from the environment given to the constructor. Opening a package and reading its manifest or
 * tags goes to the content handler. Browse data is filled either from a repository metadata
 * download or from a storage object's content, chosen by the overload. The handler keeps no state
 * of its own beyond these delegates.
 */
using Deployment.Common;
using Deployment.Repository.Package.Content;
using Deployment.Repository.Package.Internal;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Deployment.Storage;

namespace Deployment.Repository.Package
{
    /// <summary>
    /// Key and version handling (as <see cref="Bare"/>) plus reading package contents and metadata.
    /// </summary>
    public class PackageHandler : IArtifactHandler<PackageKey, SemanticVersion>
    {
        /// <summary>
        /// Shared by every instance and exposed as Bare, so key comparison, parsing and dictionary
        /// mapping need no environment.
        /// </summary>
        private static readonly PackageHandlerBare s_bare = new PackageHandlerBare();
        private readonly PackageContentHandler _contentHandler;
        private readonly PackageMetadataHandler _metadataHandler;
        private readonly PackageStorageObjectHandler _storageObjectHandler;

        /// <summary>
        /// Each instance builds its own content, metadata and storage object handlers on the same
        /// environment.
        /// </summary>
        public PackageHandler(IEnvironment environment)
        {
            _contentHandler = new PackageContentHandler(environment);
            _metadataHandler = new PackageMetadataHandler(environment);
            _storageObjectHandler = new PackageStorageObjectHandler(environment);
        }

        public static IArtifactHandler<PackageKey, SemanticVersion> Bare => s_bare;

        public IComparer<PackageKey> KeyComparer => s_bare.KeyComparer;
        public IComparer<SemanticVersion> VersionComparer => s_bare.VersionComparer;
        public string UrlPart => s_bare.UrlPart;
        public PackageKey GetKeyFromConfigurationString(string s) => s_bare.GetKeyFromConfigurationString(s);
        public SemanticVersion GetVersionFromConfigurationString(string s) => s_bare.GetVersionFromConfigurationString(s);
        public PackageKey GetKeyFromDictionary(IDictionary<string, string> dictionary) => s_bare.GetKeyFromDictionary(dictionary);
        public SemanticVersion GetVersionFromDictionary(IDictionary<string, string> dictionary) => s_bare.GetVersionFromDictionary(dictionary);
        public void PutKeyIntoDictionary(PackageKey key, IDictionary<string, string> dictionary) => s_bare.PutKeyIntoDictionary(key, dictionary);
        public void PutVersionIntoDictionary(SemanticVersion version, IDictionary<string, string> dictionary) => s_bare.PutVersionIntoDictionary(version, dictionary);

        public OpenPackageResult OpenPackage(RepositoryContentDownload download) => _contentHandler.OpenPackage(download);
        public PackageManifest GetPackageManifest(RepositoryContentDownload download) => _contentHandler.GetPackageManifest(download);
        public ICollection<string> GetTags(RepositoryContentDownload download) => _contentHandler.GetTags(download);
        /// <summary>
        /// The two FillBrowseData overloads differ only in their source: a metadata download goes
        /// to the metadata handler, storage object content to the storage object handler.
        /// </summary>
        public void FillBrowseData(PackageBrowseData browseData, RepositoryMetadataDownload download) => _metadataHandler.FillBrowseData(browseData, download);
        public void FillBrowseData(PackageBrowseData browseData, StorageObjectContent objectContent) => _storageObjectHandler.FillBrowseData(browseData, objectContent);
    }
}
