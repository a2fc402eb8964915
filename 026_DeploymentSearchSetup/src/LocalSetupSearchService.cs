/*
 * Local search service for setups, tied to one repository name and the given crawler, with the
 * bare setup handler for keys and versions.
 */
using Deployment.Repository.Setup;

namespace Deployment.Search.Setup
{
    public class LocalSetupSearchService : LocalSearchServiceBase<SetupKey, SetupVersion, SearchCriteria.SetupSearchCriteria, object, SetupSearchDbContext>
    {
        public LocalSetupSearchService(
            string repositoryName,
            LocalSetupSearchCrawler crawler)
            : base(repositoryName, crawler)
        {
        }

        protected override Repository.IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler.Bare;
    }
}
