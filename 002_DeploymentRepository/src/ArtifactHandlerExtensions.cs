/*
 * Adds a helper that builds a version range from two optional bounds using the handler's
 * VersionComparer.
 */
using Deployment.Repository.Versioning;

namespace Deployment.Repository;

public static class ArtifactHandlerExtensions
{
    public static VersionRange<TVersion> CreateVersionRange<TKey, TVersion>(this IArtifactHandler<TKey, TVersion> artifactHandler, TVersion? from, TVersion? to) where TVersion : class => new VersionRange<TVersion>(from, to, artifactHandler.VersionComparer);
}
