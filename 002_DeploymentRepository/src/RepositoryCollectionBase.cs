/*
 * Holds repositories in a plain list that callers fill directly; lookups scan it and return
 * already completed tasks, ignoring the cancellation token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository;

public abstract class RepositoryCollectionBase<TRepository, TKey, TVersion> : IRepositoryCollection<TRepository, TKey, TVersion> where TRepository : IRepository<TKey, TVersion>
{
    public ICollection<TRepository> List { get; } = new List<TRepository>();

    public Task<TRepository?> GetRepositoryAsync(string name, CancellationToken cancellationToken = default)
    {
        // The first case-insensitive name match wins when names repeat; null when none matches.
        return Task.FromResult(List.FirstOrDefault(repository => string.Equals(repository.Name, name, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<IEnumerable<string>> GetRepositoryNamesAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(List.Select(repository => repository.Name));
    }

    public async ValueTask DisposeAsync()
    {
        // Disposes in list order, each awaited before the next.
        foreach (var repository in List)
        {
            await repository.DisposeAsync();
        }
    }
}
