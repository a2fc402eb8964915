/*
 * Finds packages through their vendor rows. Every vendor whose StringLower matches the converted
 * vendor pattern yields its package. The evaluator is relevant only when Vendor is set, and the
 * query stays deferred.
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

    internal class VendorSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public VendorSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            return searchCriteria.Vendor != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // The pattern conversion does not depend on the vendor row, so EF Core works it out
            // before translating the query and sends the result as a parameter.
            return _dbContext.Vendors
                .Where(vendor => EF.Functions.Like(vendor.StringLower, SqlUtils.ConvertToSqlLikeString(searchCriteria.Vendor)))
                .Select(vendor => vendor.Package);
        }
    }
}
