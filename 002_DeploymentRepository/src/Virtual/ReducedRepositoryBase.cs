/*
 * Exposes only those artifacts of a source repository that pass a predicate delegate, filtering
 * both enumeration and downloads. The predicate is supplied directly or built from configuration
 * as a list of key and version conditions, parsed once at construction and evaluated so that any
 * matching condition includes the artifact in positive mode or excludes it in negative mode. Key
 * enumeration calls the predicate with a default version, version enumeration and downloads with
 * the real one, and a download that fails the predicate is reported as a missing artifact. Browse
 * data is not supported.
 */
using System.Configuration;
using System.Linq;
using System.Reactive.Linq;
using Deployment.Repository.Internal;

namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Base type for repositories that open up views on specified artifacts in a source <see cref="IRepository{TKey,TVersion}"/>.
    /// </summary>
    public abstract class ReducedRepositoryBase<TKey, TVersion> : RepositoryBase<TKey, TVersion>
    {
        /// <summary>
        /// Repository whose keys, versions, metadata and content are filtered; it is the only
        /// associated repository.
        /// </summary>
        private readonly IRepository<TKey, TVersion> _sourceRepository;
        /// <summary>
        /// Decides inclusion for a key and version; during key enumeration it receives
        /// default(TVersion) as the version.
        /// </summary>
        private readonly System.Func<TKey, TVersion, System.Threading.Tasks.Task<bool>> _predicate;

        /// <summary>
        /// Initializes the base of a repository that opens up views on specified artifacts in a source <see cref="IRepository{TKey,TVersion}"/>.
        /// </summary>
        /// <param name="name">The name of the repository.</param>
        /// <param name="isPublic">true if the repository is public.</param>
        /// <param name="sourceRepository">The source <see cref="IRepository{TKey,TVersion}"/>.</param>
        /// <param name="predicate">The predicate that determines which artifacts are included in this repository.</param>
        /// <param name="environment"><see cref="Common.IEnvironment"/> in which this <see cref="IRepository{TKey,TVersion}"/> instance runs.</param>
        protected ReducedRepositoryBase(string name, bool isPublic, IRepository<TKey, TVersion> sourceRepository, System.Func<TKey, TVersion, System.Threading.Tasks.Task<bool>> predicate, Common.IEnvironment environment)
            : base(environment, constructedByConfiguration: false)
        {
            this.Name = name ?? throw new System.ArgumentNullException(nameof(name));
            this.IsPublic = isPublic;
            this._sourceRepository = sourceRepository ?? throw new System.ArgumentNullException(nameof(sourceRepository));
            // A null predicate is rejected; there is no include-all default.
            this._predicate = predicate ?? throw new System.ArgumentNullException(nameof(predicate));
        }

        /// <summary>
        /// Initializes the repository from a configuration.
        /// </summary>
        /// <param name="configuration">Configuration.</param>
        /// <param name="environment"><see cref="Common.IEnvironment"/> in which this <see cref="IRepository{TKey,TVersion}"/> instance runs.</param>
        protected ReducedRepositoryBase(ReducedRepositoryConfiguration<TKey, TVersion> configuration, Common.IEnvironment environment)
            : base(environment, constructedByConfiguration: true)
        {
            if (configuration == null)
                throw new System.ArgumentNullException(nameof(configuration));

            // Checks stop at the first failure; a missing repository table is reported as an
            // undefined source repository.
            if (configuration.Name == null)
                throw new ConfigurationErrorsException("Name is missing.");

            if (configuration.SourceRepository == null)
                throw new ConfigurationErrorsException("SourceRepository is missing.");

            if (configuration.Repositories == null)
                throw new ConfigurationErrorsException($"Repository '{configuration.SourceRepository}' is undefined.");

            if (configuration.Predicates == null)
                throw new ConfigurationErrorsException("Predicates are missing.");

            // TryGetValue leaves the field null for an unknown name, which the next check turns
            // into a configuration error.
            configuration.Repositories.TryGetValue(configuration.SourceRepository, out this._sourceRepository);
            if (this._sourceRepository == null)
                throw new ConfigurationErrorsException($"Repository '{configuration.SourceRepository}' is undefined.");

            this.Name = configuration.Name;
            this.IsPublic = configuration.IsPublic;

            // Predicates are parsed eagerly with ToArray, so a missing Key or an unparsable key or
            // version fails the constructor rather than the first lookup. An empty array is
            // accepted: positive mode then hides everything and negative mode hides nothing.
            var predicates = (from p in configuration.Predicates
                              select new ParsedReductionPredicate(p, this.ArtifactHandler))
                             .ToArray();

            // PositiveMatch is read from the configuration object at each call, while the
            // predicate array is fixed here.
            this._predicate = (key, version) => PredicateFromConfigurationAsync(key, version, predicates, configuration.PositiveMatch);
        }

        private System.Threading.Tasks.Task<bool> PredicateFromConfigurationAsync(TKey key, TVersion version, ParsedReductionPredicate[] predicates, bool positiveMatch)
        {
            bool Match(ParsedReductionPredicate predicate)
            {
                // The key must compare equal before any version condition is looked at.
                if (this.ArtifactHandler.KeyComparer.Compare(key, predicate.Key) != 0)
                    return false;

                // A null version comes from key enumeration: with positiveMatch, any predicate on
                // the key counts, whatever its version conditions, so keys are listed even if only
                // some of their versions pass; otherwise only a predicate without version conditions
                // counts, so a key stays listed while some of its versions remain exposed.
                if (version is null)
                    return positiveMatch || ((predicate.Version == null) && (predicate.VersionFrom == null) && (predicate.VersionTo == null));
                return MatchesVersion(predicate);
            }

            // Every condition that is set must hold: an exact Version, then the inclusive
            // VersionFrom lower bound, then the inclusive VersionTo upper bound; unset conditions
            // are skipped, so a predicate with none matches every version of its key.
            bool MatchesVersion(ParsedReductionPredicate predicate)
            {
                if ((predicate.Version != null) && (this.ArtifactHandler.VersionComparer.Compare(version, predicate.Version) != 0))
                    return false;

                if ((predicate.VersionFrom != null) && (this.ArtifactHandler.VersionComparer.Compare(version, predicate.VersionFrom) < 0))
                    return false;

                if ((predicate.VersionTo != null) && (this.ArtifactHandler.VersionComparer.Compare(version, predicate.VersionTo) > 0))
                    return false;

                return true;
            }

            // In positive mode with one predicate for key A and VersionTo 1.0, A 0.9 matches and
            // is included, while A 1.5 and any B match nothing and are hidden. In negative mode
            // the same predicate hides A 0.9 and keeps A 1.5 and B.
            bool any = predicates.Any(Match);
            return System.Threading.Tasks.Task.FromResult(positiveMatch ? any : !any);
        }

        /// <inheritdoc/>
        public override string Name { get; }

        /// <inheritdoc/>
        public override bool IsPublic { get; }

        /// <inheritdoc/>
        public override System.IObservable<TKey> EnumerateKeys()
        {
            // Passes default(TVersion), which is null for a reference-type TVersion, so the
            // configured predicate takes its key-enumeration branch.
            var source = this._sourceRepository.EnumerateKeys();
            return this.AsyncWhere(source, key => this._predicate(key, default(TVersion)));
        }

        /// <inheritdoc/>
        public override System.IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key)
        {
            if (key == null)
                throw new System.ArgumentNullException(nameof(key));

            // Each ArtifactId from the source is tested with its own key and version; versions
            // that fail are dropped from the stream.
            var source = this._sourceRepository.EnumerateVersions(key);
            return this.AsyncWhere(source, id => this._predicate(id.Key, id.Version));
        }

        /// <inheritdoc/>
        public override System.Threading.Tasks.Task<RepositoryMetadataDownload> GetMetadataAsync(TKey key, TVersion version, string etag = null, System.IProgress<RepositoryProgressInfo> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), bool allowRedirection = false)
        {
            // Arguments are checked in this non-async method so the ArgumentNullException is
            // thrown at the call rather than stored in the returned task.
            if (key == null)
                throw new System.ArgumentNullException(nameof(key));

            if (version == null)
                throw new System.ArgumentNullException(nameof(version));

            return GetMetadataInternalAsync(key, version, etag, new AsyncContext(progress, cancellationToken));
        }

        private async System.Threading.Tasks.Task<RepositoryMetadataDownload> GetMetadataInternalAsync(TKey key, TVersion version, string etag, AsyncContext ctx)
        {
            // The predicate runs before the source is touched, so a hidden artifact is reported as
            // missing and its metadata is never fetched.
            if (!(await this._predicate(key, version)))
                throw new RepositoryNoSuchArtifactException("The specified artifact does not meet a predicate.");
            // Passes the caller's etag, progress and cancellation token through unchanged.
            return await this._sourceRepository.GetMetadataAsync(key, version, etag, ctx.Progress, ctx.CancellationToken);
        }

        /// <inheritdoc/>
        public override System.Threading.Tasks.Task<RepositoryContentDownload> GetContentAsync(TKey key, TVersion version, string etag = null, System.IProgress<RepositoryProgressInfo> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), bool allowRedirection = false)
        {
            if (key == null)
                throw new System.ArgumentNullException(nameof(key));

            if (version == null)
                throw new System.ArgumentNullException(nameof(version));

            return GetContentInternalAsync(key, version, etag, new AsyncContext(progress, cancellationToken));
        }

        private async System.Threading.Tasks.Task<RepositoryContentDownload> GetContentInternalAsync(TKey key, TVersion version, string etag, AsyncContext ctx)
        {
            // Same gate as for metadata: content of a hidden artifact is never requested from the
            // source.
            if (!(await this._predicate(key, version)))
                throw new RepositoryNoSuchArtifactException("The specified artifact does not meet a predicate.");
            return await this._sourceRepository.GetContentAsync(key, version, etag, ctx.Progress, ctx.CancellationToken);
        }

        /// <inheritdoc/>
        public override System.Threading.Tasks.Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string etag = null, System.IProgress<RepositoryProgressInfo> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), bool allowRedirection = false)
        {
            throw new System.NotSupportedException();
        }

        /// <inheritdoc/>
        public override System.Collections.Generic.IEnumerable<Storage.IStorage> GetAssociatedStorages()
        {
            // No storage is owned here; all data comes from the source repository.
            yield break;
        }

        /// <inheritdoc/>
        public override System.Collections.Generic.IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories()
        {
            yield return this._sourceRepository;
        }

        /// <inheritdoc/>
        protected override bool IsInitializedSelf => true;

        /// <summary>
        /// Runs the async predicate per item through SelectMany, pairs the result with the item and
        /// keeps items whose flag is true. With asynchronous predicates, items can come out in
        /// completion order rather than source order.
        /// </summary>
        private System.IObservable<T> AsyncWhere<T>(System.IObservable<T> source, System.Func<T, System.Threading.Tasks.Task<bool>> asyncPredicate) =>
            from x in source.SelectMany(async item => 
            (
                ShouldInclude: await asyncPredicate(item),
                Item: item
            ))
            where x.ShouldInclude
            select x.Item;

        /// <summary>
        /// Configuration predicate turned into typed values once; Key is required and every null
        /// version string becomes default(TVersion), which counts as unset when it is null.
        /// </summary>
        private class ParsedReductionPredicate
        {
            public ParsedReductionPredicate(ReductionPredicate predicate, IArtifactHandler<TKey, TVersion> artifactHandler)
            {
                if (predicate.Key == null)
                    throw new ConfigurationErrorsException("Key is missing.");
                this.Key = artifactHandler.GetKeyFromConfigurationString(predicate.Key);
                this.Version = (predicate.Version == null) ? default(TVersion) : artifactHandler.GetVersionFromConfigurationString(predicate.Version);
                this.VersionFrom = (predicate.VersionFrom == null) ? default(TVersion) : artifactHandler.GetVersionFromConfigurationString(predicate.VersionFrom);
                this.VersionTo = (predicate.VersionTo == null) ? default(TVersion) : artifactHandler.GetVersionFromConfigurationString(predicate.VersionTo);
            }

            public TKey Key { get; }

            public TVersion Version { get; }

            public TVersion VersionFrom { get; }

            public TVersion VersionTo { get; }
        }
    }
}
