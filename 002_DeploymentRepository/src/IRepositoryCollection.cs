/*
 * Looks up repositories by name and lists the available names, both asynchronously; a lookup may
 * return null.
 */
namespace Deployment.Repository;

public interface IRepositoryCollection<TRepository, TKey, TVersion> : IAsyncDisposable where TRepository : IRepository<TKey, TVersion>
{
    Task<TRepository?> GetRepositoryAsync(string name, CancellationToken cancellationToken = default);
    Task<IEnumerable<string>> GetRepositoryNamesAsync(CancellationToken cancellationToken = default);
}
