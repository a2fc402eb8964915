/*
 * The criteria are serialized once into query parameters. Each remote repository is then queried
 * in turn, following continuation tokens until the server returns none and appending every page's
 * items. The results of all repositories are concatenated without sorting or removing duplicates.
 */
using Deployment.Repository;
using Deployment.Repository.Source;
using Newtonsoft.Json;

namespace Deployment.Search;

/// <summary>
/// Forwards a search to the repository servers of the given remote repositories:
/// GET api/1/repositories/{urlPart}/{remoteName}/search?{criteria}, paged like the key list.
/// </summary>
public abstract class RemoteSearchServiceBase<TKey, TVersion, TSearchCriteria>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
{
    private readonly IList<RemoteRepositoryBase<TKey, TVersion>> _repositories;
    private readonly JsonConverter[] _jsonConverters;

    protected RemoteSearchServiceBase(IEnumerable<IRepository<TKey, TVersion>> repositories, JsonConverter[]? jsonConverters = null)
    {
        // Every entry must be a remote repository; one that is not makes construction fail and
        // names that repository.
        _repositories = (repositories ?? throw new ArgumentNullException(nameof(repositories)))
            .Select(r => r as RemoteRepositoryBase<TKey, TVersion> ?? throw new ArgumentException($"Repository '{r.Name}' is not a remote repository.", nameof(repositories))).ToList();
        _jsonConverters = jsonConverters ?? Array.Empty<JsonConverter>();
    }

    protected abstract IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    public async Task<IList<ArtifactId<TKey, TVersion>>> SearchAsync(TSearchCriteria searchCriteria, CancellationToken cancellationToken = default)
    {
        var parameters = new Dictionary<string, string>();
        searchCriteria.SerializeToDictionary(parameters, ArtifactHandler);
        var result = new List<ArtifactId<TKey, TVersion>>();
        foreach (var repository in _repositories)
        {
            string? continuationToken = null;
            do
            {
                // Copying keeps the shared parameters free of the continuation token, so the next
                // repository starts with a first-page query.
                var query = new Dictionary<string, string>(parameters);
                if (continuationToken != null) query["continuationToken"] = continuationToken;
                // Each key and value is escaped, the first pair is prefixed with '?' and the rest
                // with '&'. For example, a parameter a with value "x y" gives search?a=x%20y, and
                // no parameters give no query string at all.
                var url = $"api/1/repositories/{ArtifactHandler.UrlPart}/{repository.RemoteName}/search"
                    + string.Concat(query.Select((p, i) => (i == 0 ? "?" : "&") + Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
                // A failed request or an unreadable response ends the whole search with an
                // exception, and pages already gathered are not returned.
                var response = JsonConvert.DeserializeObject<SearchResponse>(await repository.HttpClient.GetStringAsync(url, cancellationToken), _jsonConverters)!;
                result.AddRange(response.Items!.Select(item => new ArtifactId<TKey, TVersion>(item.Key!, item.Version!)));
                continuationToken = response.ContinuationToken;
            } while (continuationToken != null);
        }
        return result;
    }

    private class SearchResponse
    {
        public SearchResponseItem[]? Items { get; set; }
        public string? ContinuationToken { get; set; }
    }

    private class SearchResponseItem
    {
        public TKey? Key { get; set; }
        public TVersion? Version { get; set; }
    }
}
