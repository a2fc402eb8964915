/*
 * Filters stored packages by the version range of the search criteria, and takes part in a search
 * only when a range is given.
 */
namespace Deployment.Search.Package.Internal.SearchEvaluator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Deployment.Search.Package.Internal.Entity;
    using Deployment.Search.Package.SearchCriteria;
    using Deployment.Search.Internal;

    internal class VersionSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public VersionSearchEvaluator(PackageSearchDbContext dbContext)
        {
            // A null context fails here rather than at the first search.
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            // Without a VersionRange this evaluator is left out, so Search expects a non-null
            // range.
            return searchCriteria.VersionRange != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // Versions are stored as text, which SQL would compare letter by letter, so the range
            // is applied to the loaded versions.
            return _dbContext.Packages.AsEnumerable()
                .Where(package => searchCriteria.VersionRange.Contains(package.Version));
        }
    }
}
