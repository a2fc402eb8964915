/*
 * Compares artifact IDs by delegating key and version checks to comparers built from one artifact
 * handler, so dictionaries and sets match IDs the way that handler does.
 */
using System.Collections.Generic;

using Deployment.Repository.Versioning;

namespace Deployment.Repository;

public class ArtifactIdEqualityComparer<TKey, TVersion> : IEqualityComparer<ArtifactId<TKey, TVersion>>
{
    private readonly KeyEqualityComparer<TKey, TVersion> _keyEqualityComparer;
    private readonly VersionEqualityComparer<TKey, TVersion> _versionEqualityComparer;

    public ArtifactIdEqualityComparer(IArtifactHandler<TKey, TVersion> handler)
    {
        _keyEqualityComparer = new KeyEqualityComparer<TKey, TVersion>(handler);
        _versionEqualityComparer = new VersionEqualityComparer<TKey, TVersion>(handler);
    }

    public bool Equals(ArtifactId<TKey, TVersion>? x, ArtifactId<TKey, TVersion>? y)
    {
        // Two nulls are equal; a null and a non-null ID are not.
        if (x == null) return y == null;
        if (y == null) return false;
        return _keyEqualityComparer.Equals(x.Key, y.Key) && _versionEqualityComparer.Equals(x.Version, y.Version);
    }

    public int GetHashCode(ArtifactId<TKey, TVersion> obj)
    {
        if (obj == null) return 0;
        // XOR of the key hash and the version hash; a null ID hashes to 0.
        return _keyEqualityComparer.GetHashCode(obj.Key) ^ _versionEqualityComparer.GetHashCode(obj.Version);
    }
}
