/*
 * Filters the package table directly by matching its lowercased e-tag column against the ETag
 * criterion with SQL LIKE.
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

    internal class ETagSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public ETagSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        /// <summary>
        /// The evaluator takes part only when ETag is non-null.
        /// </summary>
        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            return searchCriteria.ETag != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // Unlike the text evaluators, this queries Packages itself, so there is no join and
            // each package appears at most once. For example, the pattern "abc*" becomes "abc%".
            return _dbContext.Packages
                .Where(package => EF.Functions.Like(package.ETagLower, SqlUtils.ConvertToSqlLikeString(searchCriteria.ETag)));
        }
    }
}
