/*
 * Carries the outcome of one proxy update run: the run's sequence number, the exceptions collected
 * along the way, and four sets that sort each artifact as added, changed, deleted or unchanged.
 */
using System;
using System.Collections.Generic;

namespace Deployment.Repository.Virtual
{
    public class ProxyRepositoryUpdateResult<TKey, TVersion>
    {
        internal ProxyRepositoryUpdateResult(long sequence, IEqualityComparer<ArtifactId<TKey, TVersion>> equalityComparer)
        {
            this.Sequence = sequence;
            // All four sets use the comparer passed in, so later membership checks such as
            // Contains follow that comparer's idea of artifact identity.
            this.AddedArtifacts = new HashSet<ArtifactId<TKey, TVersion>>(equalityComparer);
            this.ChangedArtifacts = new HashSet<ArtifactId<TKey, TVersion>>(equalityComparer);
            this.DeletedArtifacts = new HashSet<ArtifactId<TKey, TVersion>>(equalityComparer);
            this.UnchangedArtifacts = new HashSet<ArtifactId<TKey, TVersion>>(equalityComparer);
        }

        public long Sequence { get; }
        public List<Exception> Exceptions { get; } = new List<Exception>();
        public HashSet<ArtifactId<TKey, TVersion>> AddedArtifacts { get; }
        public HashSet<ArtifactId<TKey, TVersion>> ChangedArtifacts { get; }
        public HashSet<ArtifactId<TKey, TVersion>> DeletedArtifacts { get; }
        public HashSet<ArtifactId<TKey, TVersion>> UnchangedArtifacts { get; }
    }
}
