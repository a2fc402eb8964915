using Deployment.Repository;

namespace Deployment.Search.Internal;

/// <summary>
/// What the crawler and the local search service do with a search database.
/// </summary>
public interface ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload> : IDisposable
{
    ICollection<ArtifactId<TKey, TVersion>> Search(string repositoryName, TSearchCriteria searchCriteria);
    string? GetETag(string repositoryName, ArtifactId<TKey, TVersion> artifact);
    void Put(string repositoryName, ArtifactId<TKey, TVersion> artifact, TPayload payload);
    void RemoveAllExcept(string repositoryName, ICollection<ArtifactId<TKey, TVersion>> artifacts, IEqualityComparer<ArtifactId<TKey, TVersion>> comparer);
}
