/*
 * For each repository the collection names, the crawler lists every key and version and asks the
 * subclass for a payload, passing the ETag the search database holds. Non-null payloads are
 * written through a new proxy per artifact, and then one more proxy deletes that repository's rows
 * for artifacts missing from the list. A semaphore makes crawls run one at a time, whether
 * scheduled or called directly.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Search.Internal;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Deployment.Search;

/// <summary>
/// Indexes every artifact version of the collection's repositories into the search database: a
/// version is fetched again only when its stored ETag no longer matches (the payload is then not
/// null), and rows of versions gone from a repository are removed.
/// </summary>
public abstract class LocalSearchCrawlerBase<TRepository, TRepositoryCollection, TKey, TVersion, TSearchCriteria, TPayload, TDbProxy, TDbProxyProvider>
    : ISearchDbProxyProvider<TDbProxy, TKey, TVersion, TSearchCriteria, TPayload>
    where TRepository : IRepository<TKey, TVersion>
    where TRepositoryCollection : IRepositoryCollection<TRepository, TKey, TVersion>
    where TDbProxy : ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
    where TDbProxyProvider : ISearchDbProxyProvider<TDbProxy, TKey, TVersion, TSearchCriteria, TPayload>
{
    private readonly TRepositoryCollection _repositoryCollection;
    private readonly TDbProxyProvider _dbProxyProvider;
    private readonly IEnvironment _environment;
    private readonly string _kind;
    /// <summary>
    /// Single slot: a scheduler tick that arrives during a running crawl waits for it instead of
    /// crawling in parallel.
    /// </summary>
    private readonly SemaphoreSlim _crawling = new(1, 1);

    protected LocalSearchCrawlerBase(TRepositoryCollection repositoryCollection, IOptions<LocalSearchCrawlerOptions> options, TDbProxyProvider dbProxyProvider,
        IEnvironment environment, IUpdateScheduler? updateScheduler, string kind)
    {
        _repositoryCollection = repositoryCollection ?? throw new ArgumentNullException(nameof(repositoryCollection));
        _dbProxyProvider = dbProxyProvider ?? throw new ArgumentNullException(nameof(dbProxyProvider));
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _kind = kind;
        (dbProxyProvider as ISearchDbProxyCreateScriptExecutor)?.ExecuteCreateScript();
        // Without a scheduler, crawling happens only when CrawlAsync is called.
        updateScheduler?.RegisterUpdater($"{kind} search crawler", options.Value.UpdateInterval, CrawlAsync);
    }

    protected abstract IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    protected abstract Task<TPayload?> GetPayloadAsync(TRepository repository, TKey key, TVersion version, string? etag, CancellationToken cancellationToken);

    public TDbProxy CreateSearchDbProxy() => _dbProxyProvider.CreateSearchDbProxy();

    public async Task CrawlAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws before the try, so the finally only releases a slot
        // this call actually holds.
        await _crawling.WaitAsync(cancellationToken);
        try
        {
            foreach (var name in await _repositoryCollection.GetRepositoryNamesAsync(cancellationToken))
            {
                var repository = await _repositoryCollection.GetRepositoryAsync(name, cancellationToken);
                // A name that cannot be resolved is skipped together with its cleanup, so its
                // existing rows stay.
                if (repository == null) continue;
                var artifacts = new List<ArtifactId<TKey, TVersion>>();
                // The full list is built first because cleanup needs it. An empty repository gives
                // an empty list, and cleanup then deletes all of its rows.
                foreach (var key in await repository.EnumerateKeys().ToList().ToTask(cancellationToken))
                    artifacts.AddRange(await repository.EnumerateVersions(key).ToList().ToTask(cancellationToken));

                foreach (var artifact in artifacts)
                {
                    using var db = CreateSearchDbProxy();
                    try
                    {
                        // A null payload leaves the stored row untouched.
                        var payload = await GetPayloadAsync(repository, artifact.Key, artifact.Version, db.GetETag(name, artifact), cancellationToken);
                        if (payload != null) db.Put(name, artifact, payload);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Other failures are logged and the next artifact proceeds. The failed
                        // artifact stays in the list, so cleanup keeps its old row, while
                        // cancellation escapes the whole crawl.
                        _environment.Logger?.LogError($"The {_kind} search crawler could not index {artifact} of repository {name}: {ex.GetBaseException().Message}");
                    }
                }

                using var cleanup = CreateSearchDbProxy();
                // Rows that the handler-based comparer matches to no listed artifact are deleted.
                cleanup.RemoveAllExcept(name, artifacts, new ArtifactIdEqualityComparer<TKey, TVersion>(ArtifactHandler));
            }
        }
        finally
        {
            // Releasing in finally keeps an exception or cancellation from blocking every later
            // crawl.
            _crawling.Release();
        }
    }
}
