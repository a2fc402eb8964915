/*
 * Browse entry pairing an artifact's key and version with an optional localized name.
 */
using Deployment.Repository.Metadata;

namespace Deployment.Repository;

public class ArtifactBrowseData<TKey, TVersion> : ArtifactId<TKey, TVersion>
{
    public ArtifactBrowseData(TKey key, TVersion version) : base(key, version)
    {
    }

    public LocalizedStringTable? Name { get; set; }
}
