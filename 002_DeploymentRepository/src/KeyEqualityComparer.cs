/*
 * Treats keys as equal when the handler's KeyComparer orders them as equal, and hashes them by
 * their own GetHashCode, with null keys hashing to 0.
 */
using System.Collections.Generic;

namespace Deployment.Repository;

public class KeyEqualityComparer<TKey, TVersion> : IEqualityComparer<TKey>
{
    private readonly IArtifactHandler<TKey, TVersion> _handler;

    public KeyEqualityComparer(IArtifactHandler<TKey, TVersion> handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public bool Equals(TKey x, TKey y) => _handler.KeyComparer.Compare(x, y) == 0;

    public int GetHashCode(TKey obj)
    {
        if (obj == null) return 0;
        return obj.GetHashCode();
    }
}
