/*
 * Keeps a thread-safe, two-way map between package ids and storage keys, filled by Update as
 * packages are identified. Each lookup that misses calls a caller-supplied callback expected to
 * fill the map, then retries once through LocalPackageRepositoryFallbackUtil. Folder queries run
 * on a background task and stream their results through an observable.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Repository.Versioning;
using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace Deployment.Repository.Package.Source;

internal class LocalPackageRepositoryIdTable
{
    private readonly ConcurrentDictionary<PackageId, string> _packageId2StorageKey;
    private readonly ConcurrentDictionary<string, PackageId> _storageKey2PackageId;

    public LocalPackageRepositoryIdTable()
    {
        // Ids are matched through the comparer, so equal ids from different instances hit one
        // entry. Storage keys use ordinal string equality.
        var comparer = new ArtifactIdEqualityComparer<PackageKey, SemanticVersion>(PackageHandler.Bare);
        _packageId2StorageKey = new ConcurrentDictionary<PackageId, string>(comparer);
        _storageKey2PackageId = new ConcurrentDictionary<string, PackageId>();
    }

    public Task<(PackageId, string)> GetPackageIdAsync(string storageKey, Func<Task> whenNotExists)
    {
        // The default keeps the storage key with a null id, so callers can filter on Item1 and
        // still know which object missed.
        return LocalPackageRepositoryFallbackUtil.ExecuteAsync(
            () => Task.CompletedTask,
            () => Task.FromResult(DoGetPackageId(storageKey)),
            whenNotExists,
            (null, storageKey));
    }

    private ((PackageId, string) Result, bool Success) DoGetPackageId(string storageKey)
    {
        _storageKey2PackageId.TryGetValue(storageKey, out var packageId);

        if(packageId != null)
        {
            return ((packageId, storageKey), true);
        }

        return ((null, storageKey), false);
    }

    public IObservable<string> GetCommonStorageFolders(PackageKey key, Func<Task> whenNotExists)
    {
        return Observable.Create<string>(o =>
        {
            var cts = new CancellationTokenSource();

            // Disposing the subscription cancels the token, which only prevents the task from
            // starting. A scan already running, including whenNotExists, continues.
            Task.Run(async () =>
                      {
                          try
                          {
                              // False means no folder was emitted. The callback then fills the
                              // table, and the second pass emits whatever it finds without another
                              // check.
                              if(!DoGetCommonStorageFolders(o, key))
                              {
                                  await whenNotExists();
                                  DoGetCommonStorageFolders(o, key);
                              }

                              // Completes even when both passes found nothing, so subscribers see
                              // an empty sequence.
                              o.OnCompleted();
                          }
                          catch(Exception ex)
                          {
                              o.OnError(ex);
                          }
                      }, cts.Token);

            return Disposable.Create(cts.Cancel);
        });
    }

    private bool DoGetCommonStorageFolders(IObserver<string> o, PackageKey pk)
    {
        // Maps every storage key of the given package key to its package folder. For example,
        // "a/b/1.0.0/x.package" and "a/b/2.0.0/x.package" both give "a/b", which Distinct merges.
        // The query is deferred and is enumerated against the live dictionary by both Any and
        // foreach.
        var storageFolders = _packageId2StorageKey
                             .Where(kvp => kvp.Key.Key.Equals(pk))
                             .Select(kvp =>
                              {
                                  // Strip off version number plus file name from storage key:
                                  var tokens = kvp.Value.Split('/');
                                  return string.Join("/", tokens.Take(tokens.Length - 2));
                              })
                             .Distinct();

        if(storageFolders.Any())
        {
            foreach(var storageFolder in storageFolders)
            {
                o.OnNext(storageFolder);
            }

            return true;
        }

        return false;
    }

    public Task<string> GetStorageKeyAsync(PackageId id, Func<Task> whenNotExists)
    {
        return LocalPackageRepositoryFallbackUtil.ExecuteAsync(
            () => Task.CompletedTask,
            () => Task.FromResult(DoGetStorageKey(id)),
            whenNotExists,
            null);
    }

    private (string Result, bool Success) DoGetStorageKey(PackageId packageId)
    {
        _packageId2StorageKey.TryGetValue(packageId, out var storageKey);

        if(storageKey != null)
        {
            return (storageKey, true);
        }

        return (null, false);
    }

    /// <summary>
    /// Drops whatever this storage key and this id mapped to, then adds both directions. The latest
    /// call wins for each key it names.
    /// </summary>
    public void Update(string storageKey, PackageId packageId)
    {
        _ = _storageKey2PackageId.TryRemove(storageKey, out _);
        _ = _packageId2StorageKey.TryRemove(packageId, out _);

        _ = _storageKey2PackageId.TryAdd(storageKey, packageId);
        _ = _packageId2StorageKey.TryAdd(packageId, storageKey);
    }
}
