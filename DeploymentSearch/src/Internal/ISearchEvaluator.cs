namespace Deployment.Search.Internal;

/// <summary>
/// Applies one criterion of the search criteria; only relevant evaluators take part in a search.
/// </summary>
public interface ISearchEvaluator<TSearchCriteria, TRootEntity>
{
    bool IsRelevant(TSearchCriteria searchCriteria);
    IEnumerable<TRootEntity> Search(TSearchCriteria searchCriteria);
}
