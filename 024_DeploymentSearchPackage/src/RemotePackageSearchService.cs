/*
 * Searches packages in remote repositories through the shared remote search base, and adds a JSON
 * converter for semantic versions.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Deployment.Search.Package
{
    public class RemotePackageSearchService : RemoteSearchServiceBase<PackageKey, SemanticVersion, PackageSearchCriteria>
    {
        public RemotePackageSearchService(IEnumerable<IPackageRepository> repositories)
            : base(repositories, new JsonConverter[] { new SemanticVersionConverter() })
        {
        }

        /// <summary>
        /// The bare package handler interprets artifacts for the base.
        /// </summary>
        protected override IArtifactHandler<PackageKey, SemanticVersion> ArtifactHandler => PackageHandler.Bare;
    }
}
