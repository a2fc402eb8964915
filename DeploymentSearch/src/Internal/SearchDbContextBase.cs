using Deployment.Repository;
using Microsoft.EntityFrameworkCore;

namespace Deployment.Search.Internal;

public abstract class SearchDbContextBase<TKey, TVersion, TSearchCriteria, TPayload, TRootEntity> : DbContext, ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
    where TRootEntity : class, IRootEntity
{
    protected SearchDbContextBase(DbContextOptions options) : base(options) { }

    protected abstract IQueryable<TRootEntity> RootEntities { get; }
    protected abstract ArtifactId<TKey, TVersion> CreateArtifactId(TRootEntity rootEntity);
    protected abstract TRootEntity? FindRootEntity(string repositoryName, ArtifactId<TKey, TVersion> artifact);
    protected abstract void PutRootEntity(string repositoryName, ArtifactId<TKey, TVersion> artifact, TPayload? payload);
    protected abstract IEnumerable<ISearchEvaluator<TSearchCriteria, TRootEntity>> GetSearchEvaluators();
    protected abstract void CleanUp();

    /// <summary>
    /// The root entities of the repository that every relevant evaluator finds; without a relevant
    /// evaluator, all of them. Tracked rows are one instance per row, so results intersect by reference.
    /// </summary>
    public ICollection<ArtifactId<TKey, TVersion>> Search(string repositoryName, TSearchCriteria searchCriteria)
    {
        IEnumerable<TRootEntity>? result = null;
        foreach (var evaluator in GetSearchEvaluators().Where(e => e.IsRelevant(searchCriteria)))
        {
            var found = evaluator.Search(searchCriteria).ToHashSet(ReferenceEqualityComparer.Instance);
            result = (result ?? found.Cast<TRootEntity>()).Where(found.Contains).ToList();
        }
        return (result ?? RootEntities.AsEnumerable()).Where(r => r.RepositoryName == repositoryName).Distinct().Select(CreateArtifactId).ToList();
    }

    public string? GetETag(string repositoryName, ArtifactId<TKey, TVersion> artifact) => FindRootEntity(repositoryName, artifact)?.ETag;

    public void Put(string repositoryName, ArtifactId<TKey, TVersion> artifact, TPayload payload) => PutRootEntity(repositoryName, artifact, payload);

    /// <summary>
    /// Drops the repository's rows for artifacts it no longer has, then what they leave behind.
    /// </summary>
    public void RemoveAllExcept(string repositoryName, ICollection<ArtifactId<TKey, TVersion>> artifacts, IEqualityComparer<ArtifactId<TKey, TVersion>> comparer)
    {
        RemoveRange(RootEntities.AsEnumerable().Where(r => r.RepositoryName == repositoryName && !artifacts.Contains(CreateArtifactId(r), comparer)).ToList());
        SaveChanges();
        CleanUp();
        SaveChanges();
    }
}
