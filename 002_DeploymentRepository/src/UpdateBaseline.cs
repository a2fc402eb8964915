/*
 * Stores the version in use for each key and matches keys through the handler's key comparer. It
 * accepts an artifact only when its version is strictly higher than the stored one. Every access
 * locks the dictionary, and Keys returns a copy.
 */
namespace Deployment.Repository;

public class UpdateBaseline<TKey, TVersion> : IUpdateBaseline<TKey, TVersion>
{
    private readonly IArtifactHandler<TKey, TVersion> _handler;
    private readonly Dictionary<TKey, TVersion> _versions;

    public UpdateBaseline(IArtifactHandler<TKey, TVersion> handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _versions = new Dictionary<TKey, TVersion>(new KeyEqualityComparer<TKey, TVersion>(handler));
    }

    public IEnumerable<TKey> Keys { get { lock (_versions) return _versions.Keys.ToList(); } }

    public void Set(TKey key, TVersion version) { lock (_versions) _versions[key] = version; }

    public bool TryUpdate(ArtifactId<TKey, TVersion> id)
    {
        lock (_versions)
        {
            // Keys are added only through Set. An equal or lower version returns false, so each
            // newer version is reported once.
            if (!_versions.TryGetValue(id.Key, out var current) || _handler.VersionComparer.Compare(id.Version, current) <= 0) return false;
            _versions[id.Key] = id.Version;
            return true;
        }
    }
}
