/*
 * Adds a helper that gathers every version a repository reports for one key into a list sorted by
 * the repository's own version comparer.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository
{
    public static class RepositoryExtensions
    {
        public static async Task<ICollection<ArtifactId<TKey,TVersion>>> GetVersionsAsync<TKey,TVersion>(this IRepository<TKey,TVersion> repository, TKey key, CancellationToken cancellationToken = default)
        {
            // Aggregate folds all emitted ids into one list and emits it only when the sequence
            // completes; ToTask awaits that result, and the token cancels the wait.
            List<ArtifactId<TKey, TVersion>> versions = await repository
                .EnumerateVersions(key)
                .Aggregate(new List<ArtifactId<TKey, TVersion>>(), (accumulator, id) => { accumulator.Add(id); return accumulator; })
                .ToTask(cancellationToken);
            
            // Ascending order per the handler's VersionComparer; List.Sort is not stable, so ids
            // whose versions compare equal may change places.
            versions.Sort((x, y) => repository.ArtifactHandler.VersionComparer.Compare(x.Version, y.Version));
            return versions;
        }
    }
}
