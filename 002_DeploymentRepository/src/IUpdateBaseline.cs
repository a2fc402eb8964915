namespace Deployment.Repository;

/// <summary>
/// The versions in use, one per key; a higher version of a listed key is an update.
/// </summary>
public interface IUpdateBaseline<TKey, TVersion>
{
    IEnumerable<TKey> Keys { get; }
    void Set(TKey key, TVersion version);
    /// <summary>True, and records the version, when it is higher than the one in use for its key.</summary>
    bool TryUpdate(ArtifactId<TKey, TVersion> id);
}
