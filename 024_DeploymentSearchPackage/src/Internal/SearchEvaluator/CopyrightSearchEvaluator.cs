namespace Deployment.Search.Package.Internal.SearchEvaluator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Deployment.Search.Package.Internal.Entity;
    using Deployment.Search.Package.SearchCriteria;
    using Deployment.Search.Internal;
    using Microsoft.EntityFrameworkCore;

    internal class CopyrightSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public CopyrightSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        /// <summary>
        /// Only a null criterion disables this evaluator; an empty string still runs a search.
        /// </summary>
        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            return searchCriteria.Copyright != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            return _dbContext.Copyrights
                .Where(copyright => EF.Functions.Like(copyright.StringLower, SqlUtils.ConvertToSqlLikeString(searchCriteria.Copyright))) 
                .Select(copyright => copyright.Package);
        }
    }
}
