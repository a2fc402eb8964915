/*
 * Specializes the generic remote repository for packages keyed by PackageKey and versioned by
 * SemanticVersion. It passes PackageBrowseData's JSON converters to the base and supplies a
 * PackageHandler as the artifact handler.
 */
using System.Net.Http;
using Deployment.Common;
using Deployment.Repository.Source;
using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package.Source;

public class RemotePackageRepository : RemoteRepositoryBase<PackageKey, SemanticVersion>, IPackageRepository
{
    public RemotePackageRepository(string localName, bool isPublic, HttpClient httpClient, string remoteName, IEnvironment environment)
        : base(localName, isPublic, httpClient, remoteName, environment, PackageBrowseData.RequiredJsonConverters)
    {
    }

    public RemotePackageRepository(RemoteRepositoryConfiguration<PackageKey, SemanticVersion> configuration, IEnvironment environment)
        : base(configuration, environment, PackageBrowseData.RequiredJsonConverters)
    {
    }

    /// <summary>
    /// Null whenever ArtifactHandler is not a PackageHandler.
    /// </summary>
    public PackageHandler? PackageHandler => ArtifactHandler as PackageHandler;

    /// <summary>
    /// Returns a new PackageHandler built from the given environment on each call.
    /// </summary>
    protected override IArtifactHandler<PackageKey, SemanticVersion> CreateArtifactHandler(IEnvironment environment)
    {
        return new PackageHandler(environment);
    }
}
