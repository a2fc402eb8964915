/*
 * Provides update notifications per repository by keeping one RepositoryWatcher per repository,
 * created on first use with the interval and scheduler given at construction. ObserveUpdates finds
 * or creates the watcher and hands it the baseline. ForceCheckNow reaches only watchers that
 * already exist. Dispose disposes and forgets every watcher. Baselines are created separately from
 * the repository's artifact handler.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using Deployment.Repository.Internal;
using ConcurrentCollections;

namespace Deployment.Repository
{
    public class UpdateService<TKey, TVersion> : IUpdateService<TKey, TVersion>, IDisposable
    {
        private readonly TimeSpan _interval;
        private readonly IScheduler _scheduler;

        /// <summary>
        /// Holds at most one watcher per repository as found by ObserveUpdates; watchers stay here
        /// until Dispose.
        /// </summary>
        private readonly ConcurrentHashSet<RepositoryWatcher<TKey, TVersion>> _watchers = new ConcurrentHashSet<RepositoryWatcher<TKey, TVersion>>();

        public UpdateService(TimeSpan interval, IScheduler scheduler = null)
        {
            _interval = interval;
            // Without a scheduler, Rx's default scheduler runs the watchers' polling.
            _scheduler = scheduler ?? Scheduler.Default;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Each watcher is disposed before the set is cleared.
            foreach (RepositoryWatcher<TKey, TVersion> watcher in _watchers)
                watcher.Dispose();

            _watchers.Clear();
        }

        public IObservable<ArtifactId<TKey, TVersion>> ObserveUpdates(IRepository<TKey, TVersion> repository, IUpdateBaseline<TKey, TVersion> baseline)
        {
            if (repository == null) throw new ArgumentNullException("repository");
            if (baseline == null) throw new ArgumentNullException("baseline");

            // Repositories are matched by reference, so two distinct repository objects get
            // separate watchers even if they point at the same source.
            RepositoryWatcher<TKey, TVersion> watcher = _watchers.FirstOrDefault(w => w.Repository == repository);
            if (watcher == null)
            {
                watcher = new RepositoryWatcher<TKey, TVersion>(repository, _interval, _scheduler);
                _watchers.Add(watcher);
            }

            // A repository's existing watcher serves every later baseline.
            return watcher.ObserveUpdates(baseline);
        }

        public void ForceCheckNow(IRepository<TKey, TVersion> repository)
        {
            if (repository == null) throw new ArgumentNullException("repository");

            RepositoryWatcher<TKey, TVersion> watcher = _watchers.FirstOrDefault(w => w.Repository == repository);
            // Does nothing if ObserveUpdates was never called for this repository, since no
            // watcher exists yet.
            watcher?.ForceCheckNow();
        }

        public IUpdateBaseline<TKey, TVersion> CreateUpdateBaseline(IRepository<TKey, TVersion> repository)
        {
            if (repository == null) throw new ArgumentNullException("repository");

            // The baseline only takes the artifact handler; it is not tied to any watcher until
            // passed to ObserveUpdates.
            return new UpdateBaseline<TKey, TVersion>(repository.ArtifactHandler);
        }
    }
}
