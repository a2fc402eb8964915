/*
 * Connects setup repositories to the shared local search crawler. The constructor passes the
 * repository collection, options, database context provider, environment and optional update
 * scheduler to the base class, together with the fixed name "setup". The crawler gets no
 * per-artifact data from a repository.
 */
using System.Threading;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Options;

namespace Deployment.Search.Setup
{
    public class LocalSetupSearchCrawler : LocalSearchCrawlerBase<ISetupRepository, ISetupRepositoryCollection, SetupKey, SetupVersion, SearchCriteria.SetupSearchCriteria, object, SetupSearchDbContext, SetupSearchDbContextProvider>
    {
        public LocalSetupSearchCrawler(
            ISetupRepositoryCollection repositoryCollection,
            IOptions<LocalSearchCrawlerOptions> options,
            SetupSearchDbContextProvider dbContextProvider,
            IEnvironment environment,
            IUpdateScheduler? updateScheduler = default)
            : base(repositoryCollection, options, dbContextProvider, environment, updateScheduler, "setup")
        {
        }

        /// <summary>
        /// Keys and versions are handled by the shared bare setup handler, the same one both setup
        /// search services use.
        /// </summary>
        protected override Repository.IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler.Bare;

        protected override Task<object?> GetPayloadAsync(ISetupRepository repository, SetupKey key, SetupVersion version, string? etag, CancellationToken cancellationToken)
        {
            // Every call completes at once with null, so a setup carries nothing beyond its key
            // and version.
            return Task.FromResult<object?>(null);
        }
    }
}
