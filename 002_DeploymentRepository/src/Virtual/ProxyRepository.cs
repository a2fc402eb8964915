/*
 * Serves artifacts from a storage that holds a copy of a source repository. When a positive update
 * interval is given, a ProxyRepositoryUpdater copies artifacts from the source into the storage on
 * the scheduler's timer. Its completion notifications are logged and mark this repository
 * initialized. Read methods here use only the storage: a ProxyRepositoryMapping turns keys and
 * versions into storage paths, and a stored ETag is compared with the caller's, so an unchanged
 * artifact returns null. Downloads are built either from a direct storage URI or from the object's
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Reactive.Linq;

namespace Deployment.Repository.Virtual
{
    public abstract class ProxyRepositoryBase<TKey, TVersion, TArtifactBrowseData> : RepositoryBase<TKey, TVersion> where TArtifactBrowseData : ArtifactBrowseData<TKey, TVersion>
    {
        public const string TRIGGER_FILE = "__CacheTrigger";

        /// <summary>
        /// Subclasses turn a downloaded source metadata or a stored object into browse data; both
        /// methods are handed to the updater as delegates and are not called directly in this
        /// class.
        /// </summary>
        protected abstract TArtifactBrowseData ExtractBrowseDataFromRepo(TKey key, TVersion version, RepositoryMetadataDownload download);

        protected abstract TArtifactBrowseData ExtractBrowseDataFromStorage(TKey key, TVersion version, StorageObjectContent objectContent);

        private readonly IRepository<TKey, TVersion> _sourceRepository;
        private readonly IStorage _proxyStorage;
        /// <summary>
        /// Set by DisposeAsync and read by the updater through the () =&gt; _disposed closure
        /// passed in Initialize.
        /// </summary>
        private bool _disposed;
        private KeyEqualityComparer<TKey, TVersion> _keyEqualityComparer;
        private ArtifactIdEqualityComparer<TKey, TVersion> _artifactIdEqualityComparer;
        private ProxyRepositoryMapping<TKey, TVersion> _mapping;
        private ProxyRepositoryUpdater<TKey, TVersion, TArtifactBrowseData> _updater;
        /// <summary>
        /// Set to true only by the update notification handler, so it stays false when no updater
        /// exists or no update has completed yet.
        /// </summary>
        private bool _isInitializedSelf = false;

        /// <summary>
        /// Initialize runs last because it needs the source and storage fields assigned above.
        /// </summary>
        protected ProxyRepositoryBase(string name, bool isPublic, IRepository<TKey, TVersion> sourceRepository, IStorage proxyStorage,
             TimeSpan updateInterval, IEnvironment environment, IUpdateScheduler updateScheduler, string artifactKind, bool findKeyTakeAll = false, JsonConverter[] jsonConverters = null)
            : base(environment, false)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            IsPublic = isPublic;
            _sourceRepository = sourceRepository ?? throw new ArgumentNullException(nameof(sourceRepository));
            _proxyStorage = proxyStorage ?? throw new ArgumentNullException(nameof(proxyStorage));
            Initialize(updateInterval, findKeyTakeAll, jsonConverters, updateScheduler, artifactKind);
        }

        protected ProxyRepositoryBase(ProxyRepositoryConfiguration<TKey, TVersion> configuration, IEnvironment environment, IUpdateScheduler updateScheduler, string artifactKind,
            bool findKeyTakeAll = false, JsonConverter[] jsonConverters = null) : base(environment, true)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (configuration.SourceRepository == null)
            {
                throw new ConfigurationErrorsException("SourceRepository is missing.");
            }
            if (configuration.Repositories == null)
            {
                throw new ConfigurationErrorsException($"Repository '{configuration.SourceRepository}' is undefined.");
            }
            // The out argument writes straight into the readonly field, which a constructor may
            // do; the null check after it covers an unknown name.
            configuration.Repositories.TryGetValue(configuration.SourceRepository, out _sourceRepository);
            if (_sourceRepository == null)
            {
                throw new ConfigurationErrorsException($"Repository '{configuration.SourceRepository}' is undefined.");
            }

            if (configuration.ProxyStorage == null)
            {
                throw new ConfigurationErrorsException("ProxyStorage is missing.");
            }
            if (configuration.Storages == null)
            {
                throw new ConfigurationErrorsException($"Storage '{configuration.ProxyStorage}' is undefined.");
            }
            configuration.Storages.TryGetValue(configuration.ProxyStorage, out _proxyStorage);
            if (_proxyStorage == null)
            {
                throw new ConfigurationErrorsException($"Storage '{configuration.ProxyStorage}' is undefined.");
            }

            // Zero passes this check but disables updates in Initialize; only negative values are
            // rejected. For example, 15 becomes a 15-minute TimeSpan.
            if (configuration.UpdateIntervalInMinutes < 0)
            {
                throw new ConfigurationErrorsException($"Update interval is invalid.");
            }

            Name = configuration.Name ?? throw new ConfigurationErrorsException("Name is missing.");
            IsPublic = configuration.IsPublic;

            Initialize(TimeSpan.FromMinutes(configuration.UpdateIntervalInMinutes), findKeyTakeAll, jsonConverters, updateScheduler, artifactKind);
        }

        /// <summary>
        /// Builds the comparers and the mapping shared by the read methods and the updater. Then,
        /// for a positive interval only, it creates the updater, exposes its notifications as
        /// WhenUpdated and registers a periodic job with the scheduler. With a zero interval,
        /// WhenUpdated stays null and the repository does not report itself initialized.
        /// </summary>
        private void Initialize(TimeSpan updateInterval, bool findKeyTakeAll, JsonConverter[] jsonConverters, IUpdateScheduler updateScheduler, string artifactKind)
        {
            _keyEqualityComparer = new KeyEqualityComparer<TKey, TVersion>(ArtifactHandler);
            _artifactIdEqualityComparer = new ArtifactIdEqualityComparer<TKey, TVersion>(ArtifactHandler);
            _mapping = new ProxyRepositoryMapping<TKey, TVersion>(_proxyStorage, ArtifactHandler, findKeyTakeAll);
            if (updateInterval.Ticks > 0)
            {
                _updater = new ProxyRepositoryUpdater<TKey, TVersion, TArtifactBrowseData>(_sourceRepository, _proxyStorage, _mapping,
                    _artifactIdEqualityComparer, _keyEqualityComparer, ExtractBrowseDataFromRepo, ExtractBrowseDataFromStorage, () => _disposed, jsonConverters);
                WhenUpdated = _updater.WhenUpdated;
                // Each completed update is logged by category and marks the repository
                // initialized.
                _updater.WhenUpdated.Subscribe(updateResult =>
                {
                    Log($"update {updateResult.Sequence} completed.");
                    LogExceptions(updateResult.Exceptions);
                    LogArtifacts(updateResult.AddedArtifacts, "", "added");
                    LogArtifacts(updateResult.ChangedArtifacts, "", "changed");
                    LogArtifacts(updateResult.DeletedArtifacts, "", "deleted");
                    LogArtifacts(updateResult.UnchangedArtifacts, "not ", "changed");
                    _isInitializedSelf = true;
                });
                // The scheduled callback captures this value and shares it across runs; it starts
                // at -1 and advances only when TryUpdate accepts a run, so skipped runs keep the
                // same number.
                long sequence = -1;
                // With a null scheduler nothing is registered, so no update is started from this
                // class.
                updateScheduler?.RegisterUpdater(artifactKind, updateInterval, async (stoppingToken) =>
                {
                    if (await _updater.TryUpdate(sequence, stoppingToken))
                    {
                        Log($"update {sequence} started...");
                        sequence++;
                    }
                    else
                    {
                        Log($"update {sequence} skipped (another update is still running).");
                    }
                });
            }
            else
            {
                Environment.Logger.LogWarning($"{GetType().Name} will not start because the update interval has not been specified.");
            }
        }

        public override async ValueTask DisposeAsync()
        {
            // The flag is set before base disposal is awaited, so the updater's closure already
            // reports disposed while the base cleans up.
            _disposed = true;
            await base.DisposeAsync();
        }

        public IObservable<ProxyRepositoryUpdateResult<TKey, TVersion>> WhenUpdated { get; private set; }

        public override string Name { get; }

        public override bool IsPublic { get; }

        public override IObservable<TKey> EnumerateKeys()
        {
            // Lists every storage object (null prefix) and keeps only those the mapping can turn
            // back into a key; the key comparer then removes repeats when several objects map to
            // the same key.
            var objectKeys = _proxyStorage.EnumerateObjects(null).Select(storageKey =>
            {
                return (KeyFound: _mapping.TryGetKey(storageKey, out TKey key), Key: key);
            }).Where(t => t.KeyFound).Select(t => t.Key);
            return objectKeys.Distinct(_keyEqualityComparer);
        }

        public override IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // Each prefix the mapping finds for the key is listed separately and the results are
            // flattened; objects with no artifact id are dropped, and duplicates are removed with
            // the artifact-id comparer.
            var objectKeys = _mapping.FindPrefix(key).Select(prefix => _proxyStorage.EnumerateObjects(prefix))
                .SelectMany(s => s).Select(_mapping.GetArtifactId).Where(artifactId => artifactId != null);
            return objectKeys.Distinct(_artifactIdEqualityComparer);
        }

        public override Task<RepositoryMetadataDownload> GetMetadataAsync(TKey key, TVersion version, string etag = default(string), IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default(CancellationToken),
            bool allowRedirection = false)
        {
            // Arguments are checked in this non-async wrapper, so a null key or version throws at
            // the call rather than through the returned task.
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            return DoGetMetadataAsync(key, version, etag, progress, allowRedirection, cancellationToken);
        }

        private async Task<RepositoryMetadataDownload> DoGetMetadataAsync(TKey key, TVersion version, string etag, IProgress<RepositoryProgressInfo> progress, bool allowRedirection,
            CancellationToken cancellationToken)
        {
            // The path lookup runs outside GetDownloadAsync's try block, so its failures reach the
            // caller without RepositoryException wrapping.
            var downloadPath = await _mapping.FindMetadataPathAsync(key, version);
            var constructionInfo = new ConstructionInfo<RepositoryMetadataDownload>()
            {
                DownloadFromStreamCtor = RepositoryMetadataDownload.CreateFromStreamAsync,
                DownloadFromUriCtor = RepositoryMetadataDownload.CreateFromUri,
                AllowRedirection = allowRedirection
            };
            var ctx = new AsyncContext(progress, cancellationToken);
            return await GetDownloadAsync(key, version, etag, downloadPath, constructionInfo, ctx);
        }


        public override Task<RepositoryContentDownload> GetContentAsync(TKey key, TVersion version, string etag = default(string), IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default(CancellationToken),
            bool allowRedirection = false)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            return DoGetContentAsync(key, version, etag, progress, allowRedirection, cancellationToken);
        }

        public override async Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string etag = default(string), IProgress<RepositoryProgressInfo> progress = null,
            CancellationToken cancellationToken = default(CancellationToken), bool allowRedirection = false)
        {
            var constructionInfo = new ConstructionInfo<RepositoryBrowseDataDownload>()
            {
                DownloadFromStreamCtor = RepositoryBrowseDataDownload.CreateFromStreamAsync,
                DownloadFromUriCtor = RepositoryBrowseDataDownload.CreateFromUri,
                AllowRedirection = allowRedirection
            };
            var ctx = new AsyncContext(progress, cancellationToken);
            try
            {
                // Browse data has no separate etag object: the storage object's own metadata ETag
                // is used for the comparison and passed to the download.
                var currentStorageETag = (await _proxyStorage.GetObjectMetadataAsync(BROWSE_DATA_FILE, cancellationToken)).ETag;
                // A null etag from the caller never matches, so a first request always downloads;
                // a matching etag returns null to mean the copy is unchanged.
                if (etag != null && etag == currentStorageETag)
                {
                    return null;
                }
                return await GetDownloadFromStreamOrUriAsync(BROWSE_DATA_FILE, currentStorageETag, constructionInfo, ctx);
            }
            catch (Exception exc)
            {
                // Any failure, including a missing browse data object, is rethrown through
                // RepositoryException.Wrap.
                throw RepositoryException.Wrap(exc);
            }
        }

        private async Task<RepositoryContentDownload> DoGetContentAsync(TKey key, TVersion version, string etag, IProgress<RepositoryProgressInfo> progress, bool allowRedirection,
            CancellationToken cancellationToken)
        {
            // As with metadata, this lookup runs outside the wrapping try block.
            var downloadPath = await _mapping.FindContentPathAsync(key, version);
            var constructionInfo = new ConstructionInfo<RepositoryContentDownload>()
            {
                DownloadFromStreamCtor = RepositoryContentDownload.CreateFromStreamAsync,
                DownloadFromUriCtor = RepositoryContentDownload.CreateFromUri,
                AllowRedirection = allowRedirection
            };
            var ctx = new AsyncContext(progress, cancellationToken);
            return await GetDownloadAsync(key, version, etag, downloadPath, constructionInfo, ctx);
        }

        /// <summary>
        /// Reads the artifact's etag as text from its own storage object and compares it with the
        /// caller's: caller "abc" with stored "abc" returns null, while stored "abd" downloads the
        /// object at downloadPath tagged "abd". Every exception inside, including a missing etag
        /// object, passes through RepositoryException.Wrap.
        /// </summary>
        private async Task<TDownload> GetDownloadAsync<TDownload>(TKey key, TVersion version, string etag, string downloadPath, ConstructionInfo<TDownload> constructionInfo, AsyncContext ctx)
            where TDownload : RepositoryDownloadBase
        {
            try
            {
                var metadataDataStoragePath = await _mapping.FindGetETagPathAsync(key, version);
                var storedETag = await GetStringOrThrowAsync(_proxyStorage, metadataDataStoragePath, ctx.CancellationToken);
                if (etag != null && etag == storedETag)
                {
                    return null;
                }

                return await GetDownloadFromStreamOrUriAsync(downloadPath, storedETag, constructionInfo, ctx);
            }
            catch (Exception exc)
            {
                throw RepositoryException.Wrap(exc);
            }
        }

        private async Task<TDownload> GetDownloadFromStreamOrUriAsync<TDownload>(string downloadPath, string storedETag, ConstructionInfo<TDownload> constructionInfo, AsyncContext ctx)
            where TDownload : RepositoryDownloadBase
        {
            // Redirection is used only when the caller allows it and the storage can issue direct
            // URIs; this changes constructionInfo, which each caller creates fresh.
            constructionInfo.AllowRedirection &= _proxyStorage.SupportsDirectDownloads;
            TDownload download;
            if (constructionInfo.AllowRedirection)
            {
                // A redirected download carries just the URI and the stored etag, and the content
                // is not read here.
                var metadataDataUri = await _proxyStorage.GetDirectDownloadUriAsync(downloadPath, null, ctx.CancellationToken);
                download = constructionInfo.DownloadFromUriCtor(metadataDataUri, storedETag, Environment.FileSystem);
            }
            else
            {
                // Otherwise the object's stream is opened and the download is built from it with
                // the same etag.
                var soc = await _proxyStorage.GetObjectContentAsync(downloadPath, null, ctx.CancellationToken);
                download = await constructionInfo.DownloadFromStreamCtor(soc.Stream, storedETag, Environment.FileSystem, ctx);
            }

            return download;
        }

        /// <summary>
        /// The only storage is the proxy storage, and the only related repository is the source.
        /// </summary>
        public override IEnumerable<IStorage> GetAssociatedStorages()
        {
            yield return _proxyStorage;
        }

        public override IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories()
        {
            yield return _sourceRepository;
        }

        protected override bool IsInitializedSelf => _isInitializedSelf;

        /// <summary>
        /// Reads a storage object whole as text and disposes both the object content and the
        /// reader; storage errors propagate, and a null storage throws before any read.
        /// </summary>
        internal static async Task<string> GetStringOrThrowAsync(IStorage storage, string path, CancellationToken cancellationToken)
        {
            if (storage == null)
            {
                throw new ArgumentNullException(nameof(storage));
            }

            using (var soc = await storage.GetObjectContentAsync(path, null, cancellationToken))
            using (var reader = new StreamReader(soc.Stream))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Pairs the stream and URI factories of one download type so the download helpers stay
        /// generic; AllowRedirection starts as the caller's request and may be narrowed.
        /// </summary>
        private class ConstructionInfo<TDownload> where TDownload : RepositoryDownloadBase
        {
            public Func<Stream, string, IFileSystem, AsyncContext, Task<TDownload>> DownloadFromStreamCtor { get; set; }
            public Func<Uri, string, IFileSystem, TDownload> DownloadFromUriCtor { get; set; }
            public bool AllowRedirection { get; set; }
        }

        private void Log(string message)
        {
            // Prefixes each message with the runtime subclass name and the repository Name.
            Environment.Logger.LogInformation($"{GetType().Name}({Name}): {message}");
        }

        private void LogError(string message)
        {
            Environment.Logger.LogError($"{GetType().Name}({Name}): {message}");
        }

        /// <summary>
        /// Logs only non-empty lists; the not argument is placed before "been", so 3 unchanged
        /// artifacts give "    3 artifacts have not been changed."
        /// </summary>
        private void LogArtifacts(System.Collections.Generic.IEnumerable<ArtifactId<TKey, TVersion>> artifacts, string not, string what)
        {
            if (artifacts.Any())
            {
                Log($"    {artifacts.Count()} artifacts have {not}been {what}.");
            }
        }

        /// <summary>
        /// Only each exception's Message is logged, as one error entry per exception.
        /// </summary>
        private void LogExceptions(System.Collections.Generic.IEnumerable<System.Exception> exceptions)
        {
            foreach (var exception in exceptions)
            {
                LogError(exception.Message);
            }
        }
    }

    public class ProxyRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        public string SourceRepository { get; set; }
        public string ProxyStorage { get; set; }
        /// <summary>
        /// Resolved by the configuration constructor against the Repositories and Storages
        /// dictionaries; an interval of 0 disables updates and a negative one is rejected.
        /// </summary>
        public int UpdateIntervalInMinutes { get; set; }
    }
}
