/*
 * Finds packages by the Id criterion, either as an exact GUID or as a wildcard pattern on a
 * second, lowercased identifier column.
 */
namespace Deployment.Search.Package.Internal.SearchEvaluator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Deployment.Search.Package.Internal.Entity;
    using Deployment.Search.Package.SearchCriteria;
    using Deployment.Search.Internal;
    using Microsoft.EntityFrameworkCore;

    internal class IdSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public IdSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            return searchCriteria.Id != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // A string that parses as a GUID is compared only with PackageId. Packages with a null
            // PackageId are filtered out first, so .Value is never read on null.
            if (Guid.TryParse(searchCriteria.Id, out Guid guid))
            {
                return _dbContext.Packages
                    .Where(package => package.PackageId != null)
                    .Where(package => package.PackageId.Value == guid);
            }
            else
            {
                // Otherwise, e.g. "Pkg*", the pattern becomes "pkg%" and is matched with LIKE
                // against PackageId2Lower. A GUID-shaped string containing * or ? fails to parse
                // and also ends up here.
                return _dbContext.Packages
                    .Where(package => EF.Functions.Like(package.PackageId2Lower, SqlUtils.ConvertToSqlLikeString(searchCriteria.Id)));
            }
        }
    }
}
