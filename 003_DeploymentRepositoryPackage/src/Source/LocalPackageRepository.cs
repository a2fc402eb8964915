/*
 * Serves packages from a source storage and keeps derived package metadata in a second storage.
 * Each constructor builds one id table and one metadata store and gives the same pair to an
 * enumerator and a downloader, so both work on the same id and metadata state. Key and version
 * enumeration, content requests and metadata requests are forwarded to these two helpers, and a
 * PackageHandler handles the artifacts.
 */
using Deployment.Common;
using Deployment.Repository.Source;
using Deployment.Repository.Versioning;
using Deployment.Repository.Virtual;
using Deployment.Storage;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository.Package.Source
{
    public class LocalPackageRepository : LocalRepositoryBase<PackageKey, SemanticVersion>, IPackageRepository
    {
        private readonly IStorage _metadataStorage;
        private readonly LocalPackageRepositoryEnumerator _enumerator;
        private readonly LocalPackageRepositoryDownloader _downloader;
        public LocalPackageRepository(string name, bool isPublic, IStorage sourceStorage, IStorage metadataStorage, IEnvironment environment)
            : base(name, isPublic, sourceStorage, environment)
        {
            // The explicit constructor rejects a missing metadata storage up front.
            _metadataStorage = metadataStorage ??
                throw new ArgumentNullException(nameof(metadataStorage));
            var idTable = new LocalPackageRepositoryIdTable();
            var metadataStore = new LocalPackageRepositoryMetadataStore(_metadataStorage, environment.FileSystem);

            _enumerator = new LocalPackageRepositoryEnumerator(sourceStorage, idTable, metadataStore, environment.FileSystem);
            _downloader = new LocalPackageRepositoryDownloader(this, sourceStorage, idTable, metadataStore, environment.FileSystem);
        }

        public LocalPackageRepository(LocalPackageRepositoryConfiguration configuration, IEnvironment environment)
            : base(configuration, environment)
        {
            // The configuration names the metadata storage; TryGetValue leaves the field null when
            // no storage of that name exists, and it does not throw.
            configuration.Storages.TryGetValue(configuration.MetadataStorage, out _metadataStorage);
            var idTable = new LocalPackageRepositoryIdTable();
            var metadataStore = new LocalPackageRepositoryMetadataStore(_metadataStorage, environment.FileSystem);

            // Storage from the base class takes the place of the sourceStorage argument that the
            // other constructor uses.
            _enumerator = new LocalPackageRepositoryEnumerator(Storage, idTable, metadataStore, environment.FileSystem);
            _downloader = new LocalPackageRepositoryDownloader(this, Storage, idTable, metadataStore, environment.FileSystem);
        }

        /// <summary>
        /// Returns null if the base class's ArtifactHandler is not a PackageHandler.
        /// </summary>
        public PackageHandler PackageHandler => ArtifactHandler as PackageHandler;

        public override IObservable<PackageKey> EnumerateKeys()
        {
            return _enumerator.EnumerateKeys();
        }

        public override IObservable<ArtifactId<PackageKey, SemanticVersion>> EnumerateVersions(PackageKey key)
        {
            return _enumerator.EnumerateVersions(key);
        }

        public override Task<RepositoryContentDownload> GetContentAsync(PackageKey key, SemanticVersion version, string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            // Progress and cancellation are bundled into one AsyncContext for the downloader.
            return _downloader.GetContentAsync(key, version, etag, new Deployment.Repository.Internal.AsyncContext(progress, cancellationToken));
        }

        public override Task<RepositoryMetadataDownload> GetMetadataAsync(PackageKey key, SemanticVersion version, string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            return _downloader.GetMetadataAsync(key, version, etag, new Deployment.Repository.Internal.AsyncContext(progress, cancellationToken));
        }

        public override IEnumerable<IStorage> GetAssociatedStorages()
        {
            foreach (var storage in base.GetAssociatedStorages())
                yield return storage;

            // The metadata storage is yielded after the base storages; it is null here when the
            // configuration lookup found no match.
            yield return _metadataStorage;
        }

        /// <summary>
        /// Supplies the PackageHandler that the PackageHandler property casts back to.
        /// </summary>
        protected override IArtifactHandler<PackageKey, SemanticVersion> CreateArtifactHandler(IEnvironment environment)
        {
            return new PackageHandler(environment);
        }
    }
}
