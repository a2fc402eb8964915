using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Provides a base that caches the items retrieved from a source repository.
    /// </summary>
    /// <typeparam name="TKey">The type of the item key.</typeparam>
    /// <typeparam name="TVersion">The type of the item version.</typeparam>
    public abstract class CachedRepositoryBase<TKey, TVersion> : RepositoryBase<TKey, TVersion>
    {
        private readonly IRepository<TKey, TVersion> _sourceRepository;
        private readonly IStorage _cacheStorage;

        /// <summary>
        /// Initializes a new instance of the <see cref="CachedRepositoryBase{TKey, TVersion}"/> class.
        /// </summary>
        /// <param name="name">The name of this repository.</param>
        /// <param name="isPublic">If this store is acceesible from Web.</param>
        /// <param name="sourceRepository">The source repository.</param>
        /// <param name="cacheStorage">The cache storage.</param>
        /// <param name="environment">The environment where this instance works.</param>
        protected CachedRepositoryBase(string name, bool isPublic,
            IRepository<TKey, TVersion> sourceRepository, IStorage cacheStorage, IEnvironment environment)
            : base(environment, false)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            IsPublic = isPublic;
            _sourceRepository = sourceRepository ?? throw new ArgumentNullException(nameof(sourceRepository));
            _cacheStorage = cacheStorage ?? throw new ArgumentNullException(nameof(cacheStorage));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CachedRepositoryBase{TKey, TVersion}" /> class with the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="environment">The environment where this instance works.</param>
        protected CachedRepositoryBase(
            CachedRepositoryConfiguration<TKey, TVersion> configuration, IEnvironment environment)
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

            if (configuration.CacheStorage == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("CacheStorage is missing.");
            }

            if (configuration.Repositories == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Repository '" + configuration.SourceRepository + "' is undefined.");
            }

            if (configuration.Storages == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Storage '" + configuration.CacheStorage + "' is undefined.");
            }

            Name = configuration.Name;
            IsPublic = configuration.IsPublic;

            configuration.Repositories.TryGetValue(configuration.SourceRepository, out _sourceRepository!);
            
            if (_sourceRepository == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Repository '" + configuration.SourceRepository + "' is undefined.");
            }

            configuration.Storages.TryGetValue(configuration.CacheStorage, out _cacheStorage!);

            if (_cacheStorage == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Storage '" + configuration.CacheStorage + "' is undefined.");
            }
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
            return _sourceRepository.EnumerateKeys();
        }

        /// <summary>
        /// Asynchronously gets the sequence of versions that exist within the current repository, for the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>A task object that represents the asynchronous operation.</returns>
        public override IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key)
        {
            return _sourceRepository.EnumerateVersions(key);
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
            // The source is always called without redirection, because the full stream is needed
            // to store it in the cache.
            return OperateAsync(key, version, etag, "metadata", RepositoryMetadataDownload.CreateFromStreamAsync,
                (localETag) => _sourceRepository.GetMetadataAsync(key, version, localETag, progress, cancellationToken, false),
                new AsyncContext(progress, cancellationToken));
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
            return OperateAsync(key, version, etag, "content", RepositoryContentDownload.CreateFromStreamAsync,
                (localETag) => _sourceRepository.GetContentAsync(key, version, localETag, progress, cancellationToken, false),
                new AsyncContext(progress, cancellationToken));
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
        /// Keeps at most one cached object per key, version and kind, named prefix plus ETag. The
        /// local ETag is passed to the source so that it can skip a download when nothing changed.
        /// </summary>
        private async Task<TDownload> OperateAsync<TDownload>(TKey key, TVersion version, string? etag, string which, Func<Stream, string, System.IO.Abstractions.IFileSystem, AsyncContext, Task<TDownload>> downloadCtor, Func<string?, Task<TDownload>> repositoryFetchFunc, AsyncContext ctx) where TDownload : RepositoryDownloadBase
        {
            string prefix = GetPrefix(key, version, which);
            var keys = await _cacheStorage.EnumerateObjectsAsync(prefix, ctx.CancellationToken);
            // Only the first stored object under the prefix is used. Its last path segment is
            // taken as the ETag of the cached copy.
            string? oldCacheKey = keys.FirstOrDefault();
            string? localETag = oldCacheKey?.Split('/').LastOrDefault();

            try
            {
                using TDownload? newDownload = await repositoryFetchFunc(localETag);

                // A null result from the source means the cached copy is still current and is kept
                // as it is.
                if (newDownload != null)
                {
                    if (oldCacheKey != null)
                    {
                        // The old object is deleted before the new one is written, so a failed
                        // write leaves no cached copy and the next call refetches from the source.
                        await _cacheStorage.DeleteObjectAsync(oldCacheKey, ctx.CancellationToken);
                    }

                    var newCacheKey = prefix + newDownload.ETag;
                    oldCacheKey = newCacheKey;
                    localETag = newDownload.ETag;
                    await _cacheStorage.CreateObjectAsync(newCacheKey, newDownload.OpenStream(), ctx.CancellationToken);
                }
            }
            catch (RepositoryNoSuchArtifactException)
            {
                // If the source reports that the artifact no longer exists, the stale cached copy
                // is dropped before the exception is passed on.
                if (oldCacheKey != null)
                {
                    await _cacheStorage.DeleteObjectAsync(oldCacheKey, ctx.CancellationToken);
                }

                throw;
            }

            // When the caller's ETag equals the cached ETag, null is returned so the caller knows
            // its own copy is already current.
            if (etag != null)
            {
                if (etag == localETag)
                {
                    return null!;
                }
            }

            try
            {
                // If no copy was cached and the source returned null, oldCacheKey is null here.
                using var storageContent = await _cacheStorage.GetObjectContentAsync(oldCacheKey!, cancellationToken: ctx.CancellationToken);
                return await downloadCtor(storageContent.Stream, localETag!, Environment.FileSystem, ctx);
            }
            catch (StorageNoSuchKeyException)
            {
                // If cache doesn't exist, execute retrieval again (normally it never happens).
                return await OperateAsync(key, version, etag, which, downloadCtor, repositoryFetchFunc, ctx);
            }
        }

        /// <summary>
        /// Builds a prefix of the form "hash/which/", so metadata and content of one artifact are
        /// stored apart under the same key and version hash.
        /// </summary>
        private string GetPrefix(TKey key, TVersion version, string which)
        {
            var header = new Dictionary<string, string>();
            ArtifactHandler.PutKeyIntoDictionary(key, header);
            ArtifactHandler.PutVersionIntoDictionary(version, header);
            var prefix = header.CalculateHash() + "/" + which + "/";
            return prefix;
        }

        /// <summary>
        /// Gets the associated storages.
        /// </summary>
        /// <returns>An enumeration that contains the instances of <see cref="IStorage"/>.</returns>
        public override IEnumerable<IStorage> GetAssociatedStorages()
        {
            yield return _cacheStorage;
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
    }
}
