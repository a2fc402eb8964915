/*
 * Builds setup search contexts from one set of options, and can create the tables for those
 * contexts in the relational database.
 */
using System;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Deployment.Search.Setup
{
    public class SetupSearchDbContextProvider : ISearchDbProxyProvider<SetupSearchDbContext, SetupKey, SetupVersion, SetupSearchCriteria, object>, ISearchDbProxyCreateScriptExecutor
    {
        private readonly DbContextOptions _options;

        public SetupSearchDbContextProvider(DbContextOptions options)
        {
            // Null options fail here in the constructor rather than later, when the first context
            // is created.
            this._options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public SetupSearchDbContext CreateSearchDbProxy()
        {
            // Each call returns a new context, which the caller must dispose, as
            // ExecuteCreateScript does with its using block.
            return new SetupSearchDbContext(_options);
        }

        public void ExecuteCreateScript()
        {
            using (var context = CreateSearchDbProxy())
            {

                try
                {
                    // Any exception from resolving the creator or creating the tables is
                    // swallowed, so the method returns normally even when creation fails, for
                    // example because the tables already exist.
                    context.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalDatabaseCreator>().CreateTables();
                }
                catch
                {
                }
            }
        }
    }
}
