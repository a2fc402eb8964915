/*
 * Exposes a source repository under its own name and, for metadata and content requests, first
 * asks a selector delegate whether the requested key and version should be served from another
 * repository, key or version. The selector is either supplied directly or built from
 * configuration, where each redirection spec is parsed once at construction and matched in order
 * at request time. Key and version enumeration go straight to the source without redirection, and
 * browse data is not supported.
 */
using System.Configuration;
using System.Linq;

namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Base type for repositories that redirect access to content in a source repository.
    /// </summary>
    public abstract class RedirectedRepositoryBase<TKey, TVersion> : RepositoryBase<TKey, TVersion>
    {
        /// <summary>
        /// Repository used for enumeration and as the default target of metadata and content
        /// requests; set once by either constructor and reported as the only associated repository.
        /// </summary>
        private readonly IRepository<TKey, TVersion> _sourceRepository;
        /// <summary>
        /// Maps a requested key and version to a Redirection, or to a null result meaning the
        /// request goes to the source unchanged; it is never null after construction.
        /// </summary>
        private readonly System.Func<TKey, TVersion, System.Threading.Tasks.Task<Redirection>> _asyncSelector;

        /// <summary>
        /// Initializes the repository.
        /// </summary>
        /// <param name="name">Name of the repository.</param>
        /// <param name="isPublic">true if the repository is public.</param>
        /// <param name="sourceRepository">Source repository.</param>
        /// <param name="asyncSelector">Delegate that returns source key/version, overriding specified key/version; or null if no redirection necessary for the specified key/version.</param>
        /// <param name="environment"><see cref="Common.IEnvironment"/> in which this <see cref="IRepository{TKey,TVersion}"/> instance runs.</param>
        protected RedirectedRepositoryBase(string name, bool isPublic, IRepository<TKey, TVersion> sourceRepository, System.Func<TKey, TVersion, System.Threading.Tasks.Task<Redirection>> asyncSelector, Common.IEnvironment environment)
            : base(environment, constructedByConfiguration: false)
        {
            this.Name = name ?? throw new System.ArgumentNullException(nameof(name));
            this.IsPublic = isPublic;
            this._sourceRepository = sourceRepository ?? throw new System.ArgumentNullException(nameof(sourceRepository));
            // A null selector is replaced by one that always yields a completed task holding null,
            // so callers can await it without a null check.
            this._asyncSelector = asyncSelector ?? ((key, version) => System.Threading.Tasks.Task.FromResult<Redirection>(null));
        }

        /// <summary>
        /// Initializes the redirected repository from specified configuration.
        /// </summary>
        /// <param name="configuration">Configuration.</param>
        /// <param name="environment"><see cref="Common.IEnvironment"/> in which this <see cref="IRepository{TKey,TVersion}"/> instance runs.</param>
        protected RedirectedRepositoryBase(RedirectedRepositoryConfiguration<TKey, TVersion> configuration, Common.IEnvironment environment)
            : base(environment, constructedByConfiguration: true)
        {
            if (configuration == null)
                throw new System.ArgumentNullException(nameof(configuration));

            // Configuration checks run in this order and stop at the first failure, so a
            // configuration missing several entries reports only the first one.
            if (configuration.Name == null)
                throw new ConfigurationErrorsException("Name is missing.");

            if (configuration.SourceRepository == null)
                throw new ConfigurationErrorsException("SourceRepository is missing.");

            // A missing repository table is reported the same way as a source name that is not in
            // the table.
            if (configuration.Repositories == null)
                throw new ConfigurationErrorsException($"Repository '{configuration.SourceRepository}' is undefined.");

            if (configuration.Redirections == null)
                throw new ConfigurationErrorsException("Redirections are missing.");

            // TryGetValue leaves the field null when the name is absent, which the next check
            // turns into a configuration error.
            configuration.Repositories.TryGetValue(configuration.SourceRepository, out this._sourceRepository);
            if (this._sourceRepository == null)
                throw new ConfigurationErrorsException($"Repository '{configuration.SourceRepository}' is undefined.");

            this.Name = configuration.Name;
            this.IsPublic = configuration.IsPublic;

            // Specs are parsed eagerly with ToArray, so a missing SourceKey, an unknown target
            // repository or an unparsable key or version fails the constructor instead of the
            // first request.
            var parsedRedirectionSpecs = (from r in configuration.Redirections
                                          select new ParsedRedirectionSpec(r, configuration.Repositories, this.ArtifactHandler))
                                          .ToArray();

            // The lambda closes over the parsed array, so every request reuses the same parsed
            // specs.
            this._asyncSelector = (key, version) => AsyncSelectorFromConfigurationAsync(key, version, parsedRedirectionSpecs);
        }

        private System.Threading.Tasks.Task<Redirection> AsyncSelectorFromConfigurationAsync(TKey key, TVersion version, ParsedRedirectionSpec[] parsedRedirectionSpecs)
        {
            // Picks the first spec, in configuration order, whose key compares equal to the
            // requested key and whose set version conditions all hold; a null SourceVersion,
            // SourceVersionFrom or SourceVersionTo is skipped. For a spec with key A, from 1.0 and
            // to 2.0, a request for A 1.5 matches, A 2.1 fails the upper bound and B 1.5 fails the
            // key, so later specs are tried for those.
            var selectedSpec = (from rs in parsedRedirectionSpecs
                                where (this.ArtifactHandler.KeyComparer.Compare(key, rs.SourceKey) == 0)
                                let r = ((rs.SourceVersion == null || this.ArtifactHandler.VersionComparer.Compare(rs.SourceVersion, version) == 0) &&
                                         (rs.SourceVersionFrom == null || this.ArtifactHandler.VersionComparer.Compare(version, rs.SourceVersionFrom) >= 0) &&
                                         (rs.SourceVersionTo == null || this.ArtifactHandler.VersionComparer.Compare(version, rs.SourceVersionTo) <= 0))
                                where r
                                select rs)
                                .FirstOrDefault();
            // No matching spec yields null, which ApplyRedirection treats as no redirection.
            return System.Threading.Tasks.Task.FromResult(selectedSpec?.Redirection);
        }

        /// <inheritdoc/>
        public override string Name { get; }

        /// <inheritdoc/>
        public override bool IsPublic { get; }

        /// <inheritdoc/>
        public override System.IObservable<TKey> EnumerateKeys()
        {
            // Keys and versions are listed as the source has them; redirections apply only when
            // metadata or content is fetched.
            return this._sourceRepository.EnumerateKeys();
        }

        /// <inheritdoc/>
        public override System.IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key)
        {
            return this._sourceRepository.EnumerateVersions(key);
        }

        /// <inheritdoc/>
        public override async System.Threading.Tasks.Task<RepositoryMetadataDownload> GetMetadataAsync(TKey key, TVersion version, string etag = null, System.IProgress<RepositoryProgressInfo> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), bool allowRedirection = false)
        {
            // Starts from the source and lets the selected redirection override the repository,
            // key and version before the call; the caller's etag is not passed on, the target is
            // given null instead.
            var source = this._sourceRepository;
            this.ApplyRedirection(await this._asyncSelector(key, version), ref source, ref key, ref version);
            return await source.GetMetadataAsync(key, version, null, progress, cancellationToken);
        }

        /// <inheritdoc/>
        public override async System.Threading.Tasks.Task<RepositoryContentDownload> GetContentAsync(TKey key, TVersion version, string etag = null, System.IProgress<RepositoryProgressInfo> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), bool allowRedirection = false)
        {
            // Same redirection steps as the metadata call, applied to the content download.
            var source = this._sourceRepository;
            this.ApplyRedirection(await this._asyncSelector(key, version), ref source, ref key, ref version);
            return await source.GetContentAsync(key, version, null, progress, cancellationToken);
        }

        /// <inheritdoc/>
        public override System.Threading.Tasks.Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string etag = null, System.IProgress<RepositoryProgressInfo> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken), bool allowRedirection = false)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Each target field overrides on its own and a null field keeps the incoming value; a
        /// redirection with only TargetVersion set keeps the source repository and key and swaps
        /// the version. The ref parameters carry the result back into the caller's locals.
        /// </summary>
        private void ApplyRedirection(Redirection redirection, ref IRepository<TKey, TVersion> source, ref TKey key, ref TVersion version)
        {
            if (redirection == null)
                return;

            if (redirection.TargetRepository != null)
                source = redirection.TargetRepository;

            if (redirection.TargetKey != null)
                key = redirection.TargetKey;

            if (redirection.TargetVersion != null)
                version = redirection.TargetVersion;
        }

        /// <inheritdoc/>
        public override System.Collections.Generic.IEnumerable<Storage.IStorage> GetAssociatedStorages()
        {
            // Reports no storages of its own; the source repository is reported by
            // GetAssociatedRepositories instead.
            yield break;
        }

        /// <inheritdoc/>
        public override System.Collections.Generic.IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories()
        {
            // Only the source repository is reported; target repositories named in redirection
            // specs are not listed here.
            yield return this._sourceRepository;
        }

        /// <inheritdoc/>
        protected override bool IsInitializedSelf => true;

        /// <summary>
        /// Type for redirections.
        /// </summary>
        public class Redirection
        {
            /// <summary>
            /// Redirected-to <see cref="IRepository{TKey,TVersion}"/> instance; or null to use the source <see cref="IRepository{TKey,TVersion}"/> instance.
            /// </summary>
            public IRepository<TKey, TVersion> TargetRepository { get; set; }

            /// <summary>
            /// Redirected-to key; or null to use the original key.
            /// </summary>
            public TKey TargetKey { get; set; }

            /// <summary>
            /// Redirected-to version; or null to use the original version.
            /// </summary>
            public TVersion TargetVersion { get; set; }
        }

        /// <summary>
        /// Configuration spec converted once to typed key and version values, holding the
        /// Redirection to return when it matches.
        /// </summary>
        private class ParsedRedirectionSpec
        {
            public ParsedRedirectionSpec(RedirectionSpec spec, System.Collections.Generic.IReadOnlyDictionary<string, IRepository<TKey, TVersion>> repositories, IArtifactHandler<TKey, TVersion> artifactHandler)
            {
                // SourceKey is the one required field; every other null string becomes
                // default(TKey) or default(TVersion), which stays null for reference types and so
                // counts as unset in the matcher and in ApplyRedirection.
                if (spec.SourceKey == null)
                    throw new ConfigurationErrorsException("SourceKey is missing.");
                this.SourceKey = artifactHandler.GetKeyFromConfigurationString(spec.SourceKey);
                this.SourceVersion = (spec.SourceVersion == null) ? default(TVersion) : artifactHandler.GetVersionFromConfigurationString(spec.SourceVersion);
                this.SourceVersionFrom = (spec.SourceVersionFrom == null) ? default(TVersion) : artifactHandler.GetVersionFromConfigurationString(spec.SourceVersionFrom);
                this.SourceVersionTo = (spec.SourceVersionTo == null) ? default(TVersion) : artifactHandler.GetVersionFromConfigurationString(spec.SourceVersionTo);
                IRepository<TKey, TVersion> targetRepository = null;
                // A named target repository must exist in the configured table; a null name leaves
                // TargetRepository null so the source is used.
                if (spec.TargetRepository != null)
                {
                    repositories.TryGetValue(spec.TargetRepository, out targetRepository);
                    if (targetRepository == null)
                        throw new ConfigurationErrorsException($"Repository '{spec.TargetRepository}' is undefined.");
                }
                this.Redirection = new Redirection()
                {
                    TargetRepository = targetRepository,
                    TargetKey = (spec.TargetKey == null) ? default(TKey) : artifactHandler.GetKeyFromConfigurationString(spec.TargetKey),
                    TargetVersion = (spec.TargetVersion == null) ? default(TVersion) : artifactHandler.GetVersionFromConfigurationString(spec.TargetVersion)
                };
            }

            public TKey SourceKey { get; }

            public TVersion SourceVersion { get; }

            public TVersion SourceVersionFrom { get; }

            public TVersion SourceVersionTo { get; }

            public Redirection Redirection { get; }
        }
    }
}
