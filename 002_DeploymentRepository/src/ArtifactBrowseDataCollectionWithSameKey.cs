/*
 * Browse entries grouped under one shared key, the unit the helper writes as gzipped JSON.
 */
namespace Deployment.Repository;

public class ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>
    where TArtifactBrowseData : ArtifactBrowseData<TKey, TVersion>
{
    public TKey? Key { get; set; }
    public ICollection<TArtifactBrowseData>? Collection { get; set; }
}
