/*
 * Base for repositories that form a graph through associated repositories and storages.
 * IsInitialized walks that graph breadth-first, and the base disposal tears it down, but only for
 * instances built from configuration. The artifact handler is created lazily through the subclass
 * factory and then reused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Deployment.Common;
using Deployment.Storage;

namespace Deployment.Repository;

public abstract class RepositoryBase<TKey, TVersion> : IRepository<TKey, TVersion>
{
    public const string BROWSE_DATA_FILE = "__BrowseData";

    /// <summary>
    /// When false, DisposeAsync leaves associated repositories and storages alone.
    /// </summary>
    private readonly bool _constructedByConfiguration;
    private IArtifactHandler<TKey, TVersion> _artifactHandler;

    protected RepositoryBase(IEnvironment environment, bool constructedByConfiguration)
    {
        Environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _constructedByConfiguration = constructedByConfiguration;
    }

    public virtual async ValueTask DisposeAsync()
    {
        if (_constructedByConfiguration)
        {
            foreach (var repository in GetAssociatedRepositories())
            {
                await repository.DisposeAsync();
            }

            // A storage shared by several repositories is disposed by the first of them only; the
            // storage refuses a second disposal, as it refuses one before initialization.
            foreach (var storage in GetAssociatedStorages())
            {
                if (storage is { IsInitialized: true, IsDisposed: false }) await storage.DisposeAsync();
            }
        }
    }

    public IArtifactHandler<TKey, TVersion> ArtifactHandler
    {
        get
        {
            // Created on first read from the environment and cached for later reads.
            _artifactHandler ??= CreateArtifactHandler(Environment);
            return _artifactHandler;
        }
    }

    public IEnvironment Environment { get; }

    /// <summary>
    /// waitingFor, when given, collects each repository found not yet initialized; combined false
    /// checks only this instance, while true checks every repository reachable through
    /// associations.
    /// </summary>
    public bool IsInitialized(ICollection<IRepository<TKey, TVersion>>? waitingFor = null, bool combined = true)
    {
        if (!combined)
        {
            if (!IsInitializedSelf && waitingFor != null) waitingFor.Add(this);
            return IsInitializedSelf;
        }
        var isInitialized = true;
        var queue = new Queue<IRepository<TKey, TVersion>>();
        var visited = new HashSet<IRepository<TKey, TVersion>>();
        // Each repository is checked, and recorded, once, even when reachable by several paths or
        // through a cycle of links.
        queue.Enqueue(this);
        visited.Add(this);
        while (queue.Any())
        {
            var repository = queue.Dequeue();
            // The walk does not stop at the first uninitialized repository, so waitingFor receives
            // all of them. Each node is asked with combined false, so it reports only itself while
            // this loop handles reachability.
            if (!repository.IsInitialized(waitingFor, false)) isInitialized = false;
            foreach (var associatedRepository in repository.GetAssociatedRepositories())
            {
                if (visited.Add(associatedRepository)) queue.Enqueue(associatedRepository);
            }
        }

        // Example: A links to B and C, and B links back to A; if only C is uninitialized, the
        // result is false and waitingFor holds only C.
        return isInitialized;
    }

    public abstract string Name { get; }
    public abstract bool IsPublic { get; }
    public abstract IObservable<TKey> EnumerateKeys();
    public abstract IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key);
    public abstract Task<RepositoryContentDownload?> GetContentAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);
    public abstract Task<RepositoryMetadataDownload?> GetMetadataAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);
    public abstract Task<RepositoryBrowseDataDownload?> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);
    /// <summary>
    /// Storages used by this repository, disposed with it when it was built from configuration.
    /// </summary>
    public abstract IEnumerable<IStorage> GetAssociatedStorages();
    /// <summary>
    /// Repositories this one links to; IsInitialized and DisposeAsync follow these links.
    /// </summary>
    public abstract IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories();
    protected abstract IArtifactHandler<TKey, TVersion> CreateArtifactHandler(IEnvironment environment);
    /// <summary>
    /// This repository's own readiness, without looking at associated repositories.
    /// </summary>
    protected abstract bool IsInitializedSelf { get; }
}
