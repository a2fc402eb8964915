/*
 * Search database context for setups that holds no setup rows. Its root set is empty, lookups find
 * nothing, and storing and clean-up do nothing, so every search over it returns no results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;

namespace Deployment.Search.Setup
{
    public class SetupSearchDbContext : SearchDbContextBase<SetupKey, SetupVersion, SetupSearchCriteria, object, SSetup>
    {
        public SetupSearchDbContext([NotNullAttribute] DbContextOptions options)
            : base(options)
        {
        }

        /// <summary>
        /// This is an empty in-memory sequence rather than a database table, so queries over it
        /// never reach the database.
        /// </summary>
        protected override IQueryable<SSetup> RootEntities => Enumerable.Empty<SSetup>().AsQueryable();

        protected override ArtifactId<SetupKey, SetupVersion> CreateArtifactId(SSetup rootEntity)
        {
            // Throws NotSupportedException for any entity passed in, because no setup row can be
            // turned back into an artifact id.
            throw new NotSupportedException();
        }

        protected override IEnumerable<ISearchEvaluator<SetupSearchCriteria, SSetup>> GetSearchEvaluators()
        {
            // With no evaluators, no criterion narrows a query.
            return Enumerable.Empty<ISearchEvaluator<SetupSearchCriteria, SSetup>>();
        }

        /// <summary>
        /// Always null, so an artifact is never found as already stored.
        /// </summary>
        protected override SSetup? FindRootEntity(string repositoryName, ArtifactId<SetupKey, SetupVersion> artifact) => default;

        /// <summary>
        /// The artifact and payload are discarded, so crawling adds no rows.
        /// </summary>
        protected override void PutRootEntity(string repositoryName, ArtifactId<SetupKey, SetupVersion> artifact, object? payload)
        {
        }

        protected override void CleanUp() { }
    }
}
