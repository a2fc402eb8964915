/*
 * Identifies an artifact by key and version, both required to be non-null; the key is fixed, while
 * subclasses may replace the version.
 */
using System.Diagnostics;

namespace Deployment.Repository;

[DebuggerDisplay("{Key} {Version}")]
public class ArtifactId<TKey, TVersion>
{
    public ArtifactId(TKey key, TVersion version)
    {
        Key = key ?? throw new ArgumentNullException(nameof(key));
        Version = version ?? throw new ArgumentNullException(nameof(version));
    }

    public TKey Key { get; }

    public TVersion Version { get; protected set; }

    public override string ToString() => $"{Key} {Version}";
}
