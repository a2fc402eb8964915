/*
 * Selects the packages whose stored description matches the Description criterion through a LIKE
 * query on a lowercased column.
 */
namespace Deployment.Search.Package.Internal.SearchEvaluator
{
    using Deployment.Search.Package.Internal.Entity;
    using Deployment.Search.Package.SearchCriteria;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Deployment.Search.Internal;
    using Microsoft.EntityFrameworkCore;

    internal class DescriptionSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public DescriptionSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        /// <summary>
        /// A null Description skips this evaluator, while an empty string still counts as set.
        /// </summary>
        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            return searchCriteria.Description != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // SqlUtils turns "*" into "%" and "?" into "_" after lowercasing. Each matching
            // description row is projected to its owning package, and the query runs against
            // _dbContext only when enumerated.
            return _dbContext.Descriptions
                .Where(description => EF.Functions.Like(description.StringLower, SqlUtils.ConvertToSqlLikeString(searchCriteria.Description)))
                .Select(description => description.Package);
        }
    }
}
