/*
 * Binds the generic local search service to packages: the repository name and the package crawler
 * go to the base, and key and version handling uses the bare package handler.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.Internal;
using Deployment.Search.Package.SearchCriteria;

namespace Deployment.Search.Package
{
	public class LocalPackageSearchService : LocalSearchServiceBase<PackageKey, SemanticVersion, PackageSearchCriteria, PackageSearchPayload, PackageSearchDbContext>
	{
		public LocalPackageSearchService(string repositoryName, LocalPackageSearchCrawler crawler)
			: base(repositoryName, crawler)
		{

		}

		/// <summary>
		/// The crawler returns this same handler, so the service and its crawler handle package
		/// keys and versions alike.
		/// </summary>
		protected override IArtifactHandler<PackageKey, SemanticVersion> ArtifactHandler => PackageHandler.Bare;
	}
}
