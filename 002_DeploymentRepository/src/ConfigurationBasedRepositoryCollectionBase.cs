/*
 * Builds its repositories from configuration once, starting in the constructor, and serves every
 * lookup from that single pending task. Callers all wait on the same result, so a build failure
 * surfaces from each lookup and from disposal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Deployment.Storage;

using Microsoft.Extensions.Configuration;

namespace Deployment.Repository;

public abstract class ConfigurationBasedRepositoryCollectionBase<TRepository, TKey, TVersion> : IRepositoryCollection<TRepository, TKey, TVersion>
    where TRepository : IRepository<TKey, TVersion>
{
    private readonly CancellationTokenSource _repositoriesCts = new CancellationTokenSource();
    private readonly Task<ICollection<TRepository>> _repositoriesTask;

    protected ConfigurationBasedRepositoryCollectionBase(IConfiguration configuration, Action<StorageBuilder> configureStorages, Func<IConfiguration, RepositoryBuilderBase<TKey, TVersion, TRepository>> builderFactory)
    {
        // The build token comes from a private source, so a caller's token never stops the build
        // itself.
        _repositoriesTask = builderFactory(configuration)
            .ConfigureStorages(configureStorages)
            .BuildAsync(_repositoriesCts.Token);
    }

    public async Task<IEnumerable<string>> GetRepositoryNamesAsync(CancellationToken cancellationToken = default)
    {
        // WaitAsync lets the caller stop waiting without cancelling the shared build.
        return (await _repositoriesTask.WaitAsync(cancellationToken)).Select(r => r.Name);
    }

    public async Task<TRepository?> GetRepositoryAsync(string name, CancellationToken cancellationToken = default)
    {
        // Case-insensitive match on name among the public repositories the builder returned; null
        // when none has that name.
        return (await _repositoriesTask.WaitAsync(cancellationToken)).FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public async ValueTask DisposeAsync()
    {
        // Awaits the build first, then disposes each returned repository in order.
        foreach (var repository in await _repositoriesTask)
        {
            await repository.DisposeAsync();
        }
    }
}
