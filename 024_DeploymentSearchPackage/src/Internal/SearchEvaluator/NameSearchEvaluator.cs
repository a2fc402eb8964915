/*
 * Selects the packages whose stored name matches the Name criterion, using a case-insensitive
 * wildcard LIKE over the lowercased name column.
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

    internal class NameSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public NameSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        /// <summary>
        /// Relevant whenever Name is non-null, including when it is empty.
        /// </summary>
        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            return searchCriteria.Name != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // The pattern "?ame*" becomes "_ame%". Matching name rows are projected to their
            // package, so a package with several matching names appears several times.
            return _dbContext.Names
                .Where(name => EF.Functions.Like(name.StringLower, SqlUtils.ConvertToSqlLikeString(searchCriteria.Name)))
                .Select(name => name.Package);
        }
    }
}
