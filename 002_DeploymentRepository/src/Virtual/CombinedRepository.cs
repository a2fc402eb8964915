/*
 * Presents several repositories as one read-only view. Key and version listings stream each source
 * in turn and drop duplicates. Metadata and content requests try the sources in their configured
 * order and return the first result, moving on to the next source only on a not-found error.
 * Sources come either as instances or as names resolved from the configuration's repository
 * dictionary, and browse data is not supported.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deployment.Repository.Virtual
{
    public abstract class CombinedRepositoryBase<TKey, TVersion> : RepositoryBase<TKey, TVersion>
    {
        private readonly IRepository<TKey, TVersion>[] _sourceRepositories;

        /// <summary>
        /// ToArray snapshots the sequence, so later changes to the caller's collection do not
        /// change which sources are asked.
        /// </summary>
        protected CombinedRepositoryBase(string name, bool isPublic, IEnumerable<IRepository<TKey, TVersion>> sourceRepositories, IEnvironment environment)
            : base(environment, false)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            IsPublic = isPublic;
            _sourceRepositories = sourceRepositories?.ToArray() ?? throw new ArgumentNullException(nameof(sourceRepositories));
        }

        protected CombinedRepositoryBase(CombinedRepositoryConfiguration<TKey, TVersion> configuration, IEnvironment environment)
            : base(environment, true)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (configuration.Name == null)
            {
                throw new ConfigurationErrorsException("Name is missing.");
            }
            if (configuration.SourceRepositories == null)
            {
                throw new ConfigurationErrorsException("SourceRepositories are missing.");
            }
            if (configuration.Repositories == null)
            {
                throw new ConfigurationErrorsException($"Repository '{configuration.SourceRepositories[0]}' is undefined.");
            }

            // Names resolve in listed order, so configuration order becomes lookup priority; a
            // name listed twice adds the same repository twice, and any unknown name aborts
            // construction.
            List<IRepository<TKey, TVersion>> sourceRepositories = new List<IRepository<TKey, TVersion>>();
            foreach (var sourceRepositoryName in configuration.SourceRepositories ?? Array.Empty<string>())
            {
                IRepository<TKey, TVersion> sourceRepository;
                configuration.Repositories.TryGetValue(sourceRepositoryName, out sourceRepository);
                if (sourceRepository == null)
                {
                    throw new ConfigurationErrorsException($"Repository '{sourceRepositoryName}' is undefined.");
                }
                sourceRepositories.Add(sourceRepository);
            }

            Name = configuration.Name;
            IsPublic = configuration.IsPublic;
            _sourceRepositories = sourceRepositories.ToArray();
        }

        public override string Name { get; }

        public override bool IsPublic { get; }

        public override IObservable<TKey> EnumerateKeys()
        {
            // Concat subscribes to each source's listing only after the previous one completes,
            // and Distinct uses the key type's default equality; for example, sources emitting
            // k1,k2 and k2,k3 yield k1,k2,k3.
            return _sourceRepositories.Select(source => source.EnumerateKeys()).Concat().Distinct();
        }

        public override IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key)
        {
            // Artifact ids are compared through the artifact handler, so the same id listed by two
            // sources is emitted once, in the position of its first appearance.
            var comparer = new ArtifactIdEqualityComparer<TKey, TVersion>(ArtifactHandler);
            return _sourceRepositories.Select(source => source.EnumerateVersions(key)).Concat().Distinct(comparer);
        }

        public override Task<RepositoryMetadataDownload> GetMetadataAsync(TKey key, TVersion version, string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default(CancellationToken),
            bool allowRedirection = false)
        {
            // The caller's etag is passed to each source unchanged, so a null result from a source
            // that reports the etag as current is returned as is, without trying later sources.
            return DownloadAsync(source => source.GetMetadataAsync(key, version, etag, progress, cancellationToken), new AsyncContext(progress, cancellationToken));
        }

        public override Task<RepositoryContentDownload> GetContentAsync(TKey key, TVersion version, string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default(CancellationToken),
            bool allowRedirection = false)
        {
            return DownloadAsync(source => source.GetContentAsync(key, version, etag, progress, cancellationToken), new AsyncContext(progress, cancellationToken));
        }

        public override Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default(CancellationToken),
            bool allowRedirection = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Tries the sources sequentially and checks cancellation before each attempt. A not-found
        /// error is remembered and the next source is tried, while any other exception propagates
        /// at once. When every source reports not found, the last such error is rethrown, and with
        /// no sources a fresh not-found error is thrown.
        /// </summary>
        private async Task<TDownload> DownloadAsync<TDownload>(Func<IRepository<TKey, TVersion>, Task<TDownload>> downloadFunc, AsyncContext ctx)
        {
            RepositoryException lastException = null;
            foreach (var source in _sourceRepositories)
            {
                ctx.CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await downloadFunc(source);
                }
                catch (RepositoryNoSuchArtifactException exc)
                {
                    lastException = exc;
                }
            }

            throw lastException ?? new RepositoryNoSuchArtifactException("Concat with empty sources collection.");
        }

        /// <summary>
        /// Reports no storages, because the combination holds only the repositories returned by
        /// GetAssociatedRepositories.
        /// </summary>
        public override IEnumerable<IStorage> GetAssociatedStorages()
        {
            yield break;
        }

        public override IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories()
        {
            foreach (var source in _sourceRepositories)
            {
                yield return source;
            }
        }

        /// <summary>
        /// No background loading happens here, so the combination counts itself initialized at
        /// once.
        /// </summary>
        protected override bool IsInitializedSelf => true;
    }

    public class CombinedRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        /// <summary>
        /// Looked up in Repositories by the configuration constructor; their order sets lookup
        /// priority.
        /// </summary>
        public string[] SourceRepositories { get; set; }
    }
}
