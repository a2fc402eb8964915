/*
 * Reports versions above a baseline as updates for a repository, lets a check be forced, and
 * creates baselines.
 */
namespace Deployment.Repository;

public interface IUpdateService<TKey, TVersion>
{
    IObservable<ArtifactId<TKey, TVersion>> ObserveUpdates(IRepository<TKey, TVersion> repository, IUpdateBaseline<TKey, TVersion> baseline);
    void ForceCheckNow(IRepository<TKey, TVersion> repository);
    IUpdateBaseline<TKey, TVersion> CreateUpdateBaseline(IRepository<TKey, TVersion> repository);
}
