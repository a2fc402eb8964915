/*
 * Base for repositories backed by a single IStorage, built either from explicit arguments or from
 * a configuration. The configuration names a storage, which is looked up in the configuration's
 * Storages map. The repository reports that storage as its only associated storage, has no
 * associated repositories and counts as initialized on its own. It does not serve browse data.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;

namespace Deployment.Repository.Source
{
    public abstract class LocalRepositoryBase<TKey, TVersion> : RepositoryBase<TKey, TVersion>
    {
        /// <summary>
        /// Unlike the configuration constructor, this one passes false as the base constructor's
        /// second argument.
        /// </summary>
        protected LocalRepositoryBase(string name, bool isPublic, IStorage storage, IEnvironment environment)
            : base(environment, false)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            IsPublic = isPublic;
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// Checks run in order and each fails before the lookup: a missing Name, then a missing
        /// Storage name, then an absent Storages map. An absent map and an unknown storage name
        /// report the same message.
        /// </summary>
        protected LocalRepositoryBase(LocalRepositoryConfiguration<TKey, TVersion> configuration, IEnvironment environment)
            : base(environment, true)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            if (configuration.Name == null)
                throw new ConfigurationErrorsException("Name is missing.");

            if (configuration.Storage == null)
                throw new ConfigurationErrorsException("Storage is missing.");

            if (configuration.Storages == null)
                throw new ConfigurationErrorsException($"Storage '{configuration.Storage}' is undefined.");

            Name = configuration.Name;
            IsPublic = configuration.IsPublic;
            configuration.Storages.TryGetValue(configuration.Storage, out var storage);
            Storage = storage ?? throw new ConfigurationErrorsException($"Storage '{configuration.Storage}' is undefined.");
        }

        public override string Name { get; }

        public override bool IsPublic { get; }

        public IStorage Storage { get; }

        public override IEnumerable<IStorage> GetAssociatedStorages()
        {
            yield return Storage;
        }

        public override IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories()
        {
            yield break;
        }
        protected override bool IsInitializedSelf => true;

        /// <summary>
        /// Every call throws NotSupportedException directly rather than through a faulted task.
        /// </summary>
        public override Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = new CancellationToken(), bool allowRedirection = false)
        {
            throw new NotSupportedException();
        }
    }
}
