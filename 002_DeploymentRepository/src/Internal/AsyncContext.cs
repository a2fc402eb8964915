/*
 * Bundles a progress sink and a cancellation token so downloaders can pass one object. A null
 * progress becomes a Progress instance with no handler, so Report calls need no null checks.
 */
using System;
using System.Threading;

namespace Deployment.Repository.Internal
{
    public class AsyncContext
    {
        public AsyncContext(IProgress<RepositoryProgressInfo>? progress, CancellationToken cancellationToken)
        {
            Progress = progress ?? new Progress<RepositoryProgressInfo>();
            CancellationToken = cancellationToken;
        }

        public IProgress<RepositoryProgressInfo> Progress { get; }

        public CancellationToken CancellationToken { get; }
    }
}
