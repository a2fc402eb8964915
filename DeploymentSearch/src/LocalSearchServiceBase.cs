/*
 * Each call takes a fresh proxy from the provider it was given and lets it find the artifact ids
 * of RepositoryName. The ids are then sorted with the artifact handler's key comparer first and
 * its version comparer second.
 */
using Deployment.Repository;
using Deployment.Search.Internal;

namespace Deployment.Search;

/// <summary>
/// Searches the index that a crawler fills, for one repository; results come ordered by key and version.
/// </summary>
public abstract class LocalSearchServiceBase<TKey, TVersion, TSearchCriteria, TPayload, TDbProxy>
    where TDbProxy : ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
{
    private readonly ISearchDbProxyProvider<TDbProxy, TKey, TVersion, TSearchCriteria, TPayload> _crawler;

    protected LocalSearchServiceBase(string repositoryName, ISearchDbProxyProvider<TDbProxy, TKey, TVersion, TSearchCriteria, TPayload> crawler)
    {
        RepositoryName = repositoryName ?? throw new ArgumentNullException(nameof(repositoryName));
        _crawler = crawler ?? throw new ArgumentNullException(nameof(crawler));
    }

    public string RepositoryName { get; }

    protected abstract IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    public Task<IList<ArtifactId<TKey, TVersion>>> SearchAsync(TSearchCriteria searchCriteria, CancellationToken cancellationToken = default)
    {
        // The proxy is disposed when the method returns, and ToList materializes the sorted result
        // before that, so the list does not depend on the proxy.
        using var db = _crawler.CreateSearchDbProxy();
        IList<ArtifactId<TKey, TVersion>> result = db.Search(RepositoryName, searchCriteria)
            .OrderBy(id => id.Key, ArtifactHandler.KeyComparer).ThenBy(id => id.Version, ArtifactHandler.VersionComparer).ToList();
        // The work runs synchronously: the returned task is already completed and the cancellation
        // token is never consulted.
        return Task.FromResult(result);
    }
}
