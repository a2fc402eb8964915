/*
 * A repository of versioned artifacts. Its keys and each key's versions are enumerated as
 * observables, while content, metadata and browse data are fetched asynchronously, each with an
 * optional etag, progress reporting and cancellation, and each result may be null. It also lists
 * its associated storages and repositories, and its ArtifactHandler supplies the rules for keys
 * and versions.
 */
using Deployment.Common;
using Deployment.Storage;

namespace Deployment.Repository;

public interface IRepository<TKey, TVersion> : IAsyncDisposable
{
    string Name { get; }
    bool IsPublic { get; }
    IEnvironment Environment { get; }
    IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }
    bool IsInitialized(ICollection<IRepository<TKey, TVersion>>? waitingFor = null, bool combined = true);
    IObservable<TKey> EnumerateKeys();
    IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key);
    Task<RepositoryContentDownload?> GetContentAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);
    Task<RepositoryMetadataDownload?> GetMetadataAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);
    Task<RepositoryBrowseDataDownload?> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);
    IEnumerable<IStorage> GetAssociatedStorages();
    IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories();
}
