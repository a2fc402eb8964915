/*
 * Merges a timer and manual triggers into one shared stream of check signals. On each signal,
 * ObserveUpdates enumerates the versions of every key in the baseline and passes on only those the
 * baseline accepts as newer.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Deployment.Repository;

/// <summary>
/// Checks one repository every interval, or at once on ForceCheckNow, for versions above each baseline.
/// </summary>
public sealed class RepositoryWatcher<TKey, TVersion> : IDisposable
{
    private readonly Subject<Unit> _force = new();
    private readonly Subject<Unit> _disposed = new();
    private readonly IObservable<Unit> _checks;

    public RepositoryWatcher(IRepository<TKey, TVersion> repository, TimeSpan interval, IScheduler scheduler)
    {
        Repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // Publish().RefCount() shares one timer among all subscribers; it starts with the first
        // subscriber and stops after the last. TakeUntil(_disposed) completes every stream when
        // Dispose is called.
        _checks = Observable.Interval(interval, scheduler).Select(_ => Unit.Default).Merge(_force).TakeUntil(_disposed).Publish().RefCount();
    }

    public IRepository<TKey, TVersion> Repository { get; }

    /// <summary>
    /// Concat runs the checks one after another, so a slow check delays the next instead of
    /// overlapping it. Keys are read again at each check. An error ends the rest of that check
    /// quietly, and the following keys wait for the next signal.
    /// </summary>
    public IObservable<ArtifactId<TKey, TVersion>> ObserveUpdates(IUpdateBaseline<TKey, TVersion> baseline) =>
        _checks.Select(_ => baseline.Keys.ToObservable().SelectMany(Repository.EnumerateVersions).Catch(Observable.Empty<ArtifactId<TKey, TVersion>>()))
            .Concat()
            .Where(baseline.TryUpdate);

    public void ForceCheckNow() => _force.OnNext(Unit.Default);

    public void Dispose()
    {
        _disposed.OnNext(Unit.Default);
        _force.Dispose();
    }
}
