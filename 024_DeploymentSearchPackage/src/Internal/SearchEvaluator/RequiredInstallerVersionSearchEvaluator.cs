/*
 * Filters packages by the installer version range in the criteria, and is relevant only when a
 * range is set. Unlike the query-building evaluators, it loads all packages with AsEnumerable and
 * tests the range's Contains in memory. Packages without a required installer version always pass.
 */
namespace Deployment.Search.Package.Internal.SearchEvaluator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Deployment.Search.Package.Internal.Entity;
    using Deployment.Search.Package.SearchCriteria;
    using Deployment.Search.Internal;

    internal class RequiredInstallerVersionSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public RequiredInstallerVersionSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            // Search needs the range set. With a null range, the first package that has a required
            // version would throw NullReferenceException.
            return searchCriteria.RequiredInstallerVersionRange != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // A package that requires no installer version suits every installer. Applied to the
            // loaded versions, as in VersionSearchEvaluator.
            return _dbContext.Packages.AsEnumerable()
                .Where(package => package.RequiredInstallerVersion == null || searchCriteria.RequiredInstallerVersionRange.Contains(package.RequiredInstallerVersion));
        }
    }
}
