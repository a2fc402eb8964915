using Deployment.Common;
using Deployment.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Provides a base for repositories that caches the items retrieved from a source repository.
    /// </summary>
    /// <typeparam name="TKey">The type of the item key.</typeparam>
    /// <typeparam name="TVersion">The type of the item version.</typeparam>
    public abstract class CachedKeysAndVersionsRepositoryBase<TKey, TVersion, TArtifactBrowseData>
        : RepositoryBase<TKey, TVersion> where TArtifactBrowseData : ArtifactBrowseData<TKey, TVersion>
    {
        private readonly Subject<bool> _whenChecked = new Subject<bool>();
        private readonly IRepository<TKey, TVersion> _sourceRepository;
        private readonly CachedValues<TKey> _cachedKeys = new CachedValues<TKey>();
        private readonly CachedValues<ArtifactId<TKey, TVersion>> _cachedVersions = new CachedValues<ArtifactId<TKey, TVersion>>();
        private readonly IStorage _proxyStorage;
        private bool _disposed;
        private StorageObjectMetadata? _lastCheckMetadata;

        /// <summary>
        /// Initializes a new instance of the <see cref="CachedKeysAndVersionsRepositoryBase{TKey, TVersion, TArtifactBrowseData}"/> class.
        /// </summary>
        /// <param name="name">The name of this repository.</param>
        /// <param name="isPublic">If this store is acceesible from Web.</param>
        /// <param name="sourceRepository">The source repository.</param>
        /// <param name="proxyStorage">The proxy storage.</param>
        /// <param name="checkInterval">The check interval.</param>
        /// <param name="environment">The environment where this instance works.</param>
        protected CachedKeysAndVersionsRepositoryBase(string name, bool isPublic,
            IRepository<TKey, TVersion> sourceRepository, IStorage proxyStorage, TimeSpan checkInterval,
            IEnvironment environment)
            : base(environment, false)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            IsPublic = isPublic;
            _sourceRepository = sourceRepository ?? throw new ArgumentNullException(nameof(sourceRepository));
            _proxyStorage = proxyStorage ?? throw new ArgumentNullException(nameof(proxyStorage));

            // The proxy storage must belong to some proxy repository reachable through the source
            // chain, since the trigger object it holds is what decides when these caches are
            // cleared.
            if (!IsStorageUsedByProxyRepo(this, _proxyStorage))
            {
                throw new ArgumentException("Specified storage is not used by a proxy repository.");
            }

            // A zero or negative interval starts no polling, so the caches then fill once and are
            // never cleared.
            Initialize(checkInterval);
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CachedKeysAndVersionsRepositoryBase{TKey, TVersion, TArtifactBrowseData}" /> class with the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="environment">The environment where this instance works.</param>
        protected CachedKeysAndVersionsRepositoryBase(
            CachedKeysAndVersionsRepositoryConfiguration<TKey, TVersion> configuration, IEnvironment environment)
            : base(environment, true)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (configuration.Name == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Name is missing.");
            }

            if (configuration.SourceRepository == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("SourceRepository is missing.");
            }

            if (configuration.ProxyStorage == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("CacheStorage is missing.");
            }

            if (configuration.Repositories == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Repository '" + configuration.SourceRepository + "' is undefined.");
            }

            if (configuration.Storages == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Storage '" + configuration.ProxyStorage + "' is undefined.");
            }

            // Zero is rejected here because it would turn off polling and leave the caches stale
            // for the life of the instance.
            if (configuration.CheckIntervalInMinutes <= 0)
            {
                throw new System.Configuration.ConfigurationErrorsException("Check interval is invalid.");
            }

            Name = configuration.Name;
            IsPublic = configuration.IsPublic;

            // TryGetValue leaves the field null when the name is missing, which the check below
            // turns into a configuration error.
            configuration.Repositories.TryGetValue(configuration.SourceRepository, out _sourceRepository!);
            
            if (_sourceRepository == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Repository '" + configuration.SourceRepository + "' is undefined.");
            }
            
            configuration.Storages.TryGetValue(configuration.ProxyStorage, out _proxyStorage!);

            if (_proxyStorage == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Storage '" + configuration.ProxyStorage + "' is undefined.");
            }

            // This check reads the associated repositories, so it must come after
            // _sourceRepository is assigned.
            if (!IsStorageUsedByProxyRepo(this, _proxyStorage))
            {
                throw new System.Configuration.ConfigurationErrorsException("Storage '" + configuration.ProxyStorage + "' is not used by a proxy repository.");
            }

            Initialize(TimeSpan.FromMinutes(configuration.CheckIntervalInMinutes));
        }

        /// <summary>
        /// Polls the trigger object on the environment's scheduler, running one check at once and
        /// then one per interval.
        /// </summary>
        private void Initialize(TimeSpan checkInterval)
        {
            if (checkInterval.Ticks > 0)
            {
                // StartWith(-1) runs the first check immediately, so the baseline metadata is
                // recorded without waiting a full interval.
                Observable.Interval(checkInterval, Environment.Scheduler)
                    .StartWith(-1)
                    .TakeUntil(_ => _disposed)
                    .Subscribe(sequence => CheckCacheTrigger());
            }
        }

        /// <summary>
        /// (For unit testing) Gets the observable to get notified when checking of storage is finished.
        /// The boolean value indicates whether the storage items are modified.
        /// </summary>
        /// <value>The observable to get notified when checking of storage is finished.</value>
        public IObservable<bool> WhenChecked => _whenChecked;

        /// <summary>
        /// Compares the trigger object's metadata with the last seen value and clears both caches
        /// when it differs, including when the object appears or disappears.
        /// </summary>
        private void CheckCacheTrigger()
        {
            bool modified = false;
            try
            {
                var getTask = _proxyStorage.GetObjectMetadataAsync("__CacheTrigger", default(CancellationToken));
                // Blocks the scheduler thread until the metadata call finishes; a failure surfaces
                // as an AggregateException wrapping the storage exception.
                getTask.Wait();
                StorageObjectMetadata currentMetadata = getTask.Result;
                if (IsModified(_lastCheckMetadata, currentMetadata))
                {
                    ClearCaches(currentMetadata);
                    modified = true;
                }
            }
            catch (Exception ex)
            {
                // A missing trigger object counts as a change only if one was seen before; if it
                // has never existed, nothing is cleared.
                if ((ex is StorageNoSuchKeyException) || (ex is AggregateException ae && ae.InnerException is StorageNoSuchKeyException))
                {
                    if (_lastCheckMetadata != null)
                    {
                        ClearCaches(null);
                        modified = true;
                    }
                }
            }

            // Raised after every check, including failed ones, with true only when the caches were
            // cleared.
            _whenChecked.OnNext(modified);
        }

        /// <summary>
        /// Two missing objects count as unchanged, and one missing counts as changed. Otherwise a
        /// change in either the timestamp or the size counts as a change.
        /// </summary>
        private static bool IsModified(StorageObjectMetadata? lastMeta, StorageObjectMetadata? currentMeta)
        {
            if (lastMeta == null && currentMeta == null)
            {
                return false;
            }

            if ((lastMeta == null) ^ (currentMeta == null))
            {
                return true;
            }

            return (lastMeta!.LastModified != currentMeta!.LastModified) || (lastMeta.Size != currentMeta.Size);
        }

        /// <summary>
        /// The metadata is stored together with the clear, so the next check compares against the
        /// state that caused this clear.
        /// </summary>
        private void ClearCaches(StorageObjectMetadata? metadata)
        {
            _cachedKeys.Clear();
            _cachedVersions.Clear();
            _lastCheckMetadata = metadata;

            Environment.Logger.LogDebug(GetType().Name + "(" + Name + "): Cleared caches");
        }

        /// <summary>
        /// Disposes.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            _disposed = true;
            await base.DisposeAsync();
        }

        /// <summary>
        /// Gets the name of this repository.
        /// </summary>
        /// <value>The name of this repository.</value>
        public override string Name { get; }

        /// <summary>
        /// Gets if this repository is accessible from Web.
        /// </summary>
        /// <value>When <c>true</c>, this repository is accessible from Web.</value>
        public override bool IsPublic { get; }

        /// <summary>
        /// Asynchronously gets the sequence of keys that exist within the current repository.
        /// </summary>
        /// <returns>A task object that represents the asynchronous operation.</returns>
        public override IObservable<TKey> EnumerateKeys()
        {
            // All keys are cached under a single fixed entry, so one source enumeration is kept
            // until the next clear.
            return _cachedKeys.GetDataAsObservable("__Keys", () => _sourceRepository.EnumerateKeys());
        }

        /// <summary>
        /// Asynchronously gets the sequence of versions that exist within the current repository, for the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>A task object that represents the asynchronous operation.</returns>
        public override IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key)
        {
            // Versions are cached per key through its string form. Two keys with the same ToString
            // share one entry, and a null key throws here.
            return _cachedVersions.GetDataAsObservable(key!.ToString()!, () => _sourceRepository.EnumerateVersions(key));
        }

        /// <summary>
        /// Asynchronously gets the metadata of the sepcified key and the version.
        /// </summary>
        /// <param name="key">The key to get.</param>
        /// <param name="version">The version to get.</param>
        /// <param name="etag">The ETag of local artifact for preventing duplicated downloads.</param>
        /// <param name="progress">The object to be reported the progress.</param>
        /// <param name="cancellationToken">The token for task cancellation.</param>
        /// <param name="allowRedirection"><c>true</c> to expect a redirection to the download location is returned instead of actual downloaded contents.</param>
        /// <returns>A task object that represents the asynchronous operation.</returns>
        public override Task<RepositoryMetadataDownload> GetMetadataAsync(TKey key, TVersion version, string? etag = null,
            IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            return _sourceRepository.GetMetadataAsync(key, version, etag, progress, cancellationToken,
                allowRedirection);
        }

        /// <summary>
        /// Asynchronously gets the content of the sepcified key and the version.
        /// </summary>
        /// <param name="key">The key to get.</param>
        /// <param name="version">The version to get.</param>
        /// <param name="etag">The ETag of local artifact for preventing duplicated downloads.</param>
        /// <param name="progress">The object to be reported the progress.</param>
        /// <param name="cancellationToken">The token for task cancellation.</param>
        /// <param name="allowRedirection"><c>true</c> to expect a redirection to the download location is returned instead of actual downloaded contents.</param>
        /// <returns>A task object that represents the asynchronous operation.</returns>
        public override Task<RepositoryContentDownload> GetContentAsync(TKey key, TVersion version, string? etag = null,
            IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            return _sourceRepository.GetContentAsync(key, version, etag, progress, cancellationToken,
                allowRedirection);
        }

        /// <summary>
        /// Gets the browse data that contains a set of avairable artifact information.
        /// </summary>
        /// <param name="etag">The ETag of local artifact for preventing duplicated downloads.</param>
        /// <param name="progress">The object to be reported the progress.</param>
        /// <param name="cancellationToken">The token for task cancellation.</param>
        /// <param name="allowRedirection"><c>true</c> to expect a redirection to the download location is returned instead of actual downloaded contents.</param>
        /// <returns>A task object that represents the asynchronous operation.</returns>
        public override Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            return _sourceRepository.GetBrowseDataAsync(etag, progress, cancellationToken, allowRedirection);
        }

        /// <summary>
        /// Gets the associated storages.
        /// </summary>
        /// <returns>An enumeration that contains the instances of <see cref="IStorage"/>.</returns>
        public override IEnumerable<IStorage> GetAssociatedStorages()
        {
            yield return _proxyStorage;
        }

        /// <summary>
        /// Gets the associated repositories.
        /// </summary>
        /// <returns>An enumeration that contains the instances of <see cref="IRepository{TKey, TVersion}"/>.</returns>
        public override IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories()
        {
            yield return _sourceRepository;
        }

        /// <summary>
        /// Gets a value indicating whether this repository itself is initialize or not.
        /// </summary>
        protected override bool IsInitializedSelf => true;

        /// <summary>
        /// Walks the associated repositories depth first and returns true as soon as a proxy
        /// repository of the same type arguments lists this storage.
        /// </summary>
        private static bool IsStorageUsedByProxyRepo(IRepository<TKey, TVersion> currentRepo, IStorage proxyStorage)
        {
            foreach (var repo in currentRepo.GetAssociatedRepositories())
            {
                if ((repo is ProxyRepositoryBase<TKey, TVersion, TArtifactBrowseData>) &&
                    repo.GetAssociatedStorages().Contains(proxyStorage))
                    return true;

                if (IsStorageUsedByProxyRepo(repo, proxyStorage))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
