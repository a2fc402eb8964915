/*
 * Hands out new package search contexts that all share one set of options, and can create the
 * index tables in a database that lacks them.
 */
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.Internal;
using Deployment.Search.Package.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Deployment.Search.Package
{
    public class PackageSearchDbContextProvider :
        ISearchDbProxyProvider<PackageSearchDbContext, PackageKey, SemanticVersion, PackageSearchCriteria, PackageSearchPayload>,
        ISearchDbProxyCreateScriptExecutor
    {
        private readonly DbContextOptions _options;

        public PackageSearchDbContextProvider(DbContextOptions options)
        {
            _options = options ?? throw new System.ArgumentNullException(nameof(options));
        }

        public PackageSearchDbContext CreateSearchDbProxy()
        {
            return new PackageSearchDbContext(_options);
        }

        public void ExecuteCreateScript()
        {
            using var context = CreateSearchDbProxy();
            try
            {
                // Creates only the model's tables in an existing database, not the database
                // itself. The context from the using declaration is disposed on return either way.
                context.GetService<IRelationalDatabaseCreator>().CreateTables();
            }
            catch
            {
                // Might fail if database already exists, ignore
            }
        }
    }
}
