using Deployment.Repository;

namespace Deployment.Search;

/// <summary>
/// Search criteria that travel as key-value pairs, e.g. in the query of a remote search.
/// </summary>
public interface ISearchCriteria<TKey, TVersion>
{
    void MaterializeFromDictionary(IDictionary<string, string> parameters, IArtifactHandler<TKey, TVersion> artifactHandler);
    void SerializeToDictionary(IDictionary<string, string> parameters, IArtifactHandler<TKey, TVersion> artifactHandler);
}
