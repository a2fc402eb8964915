/*
 * Remote search service for setups that passes the given setup repositories to the base class and
 * uses the bare setup handler for keys and versions.
 */
using System.Collections.Generic;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.SearchCriteria;

namespace Deployment.Search.Setup
{
    public class RemoteSetupSearchService : RemoteSearchServiceBase<SetupKey, SetupVersion, SetupSearchCriteria>
    {
        public RemoteSetupSearchService(
            IEnumerable<ISetupRepository> repositories)
            : base(repositories)
        {
        }

        protected override Repository.IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler.Bare;
    }
}
