/*
 * Narrows packages to those whose tags match every requested tag pattern, and is relevant when
 * Tags is non-null. Each pattern adds its own Any filter to one deferred query. An empty Tags list
 * returns all packages.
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

    internal class TagSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        private readonly PackageSearchDbContext _dbContext;

        public TagSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            return searchCriteria.Tags != null;
        }

        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            // A package must carry every tag asked for; tags are stored lowercased.
            IQueryable<PPackage> packages = _dbContext.Packages;
            // Each foreach iteration has its own pattern variable, so each Where uses its own
            // value. One stored tag may satisfy more than one pattern.
            foreach (var pattern in searchCriteria.Tags.Select(SqlUtils.ConvertToSqlLikeString))
            {
                packages = packages.Where(package => package.Tags.Any(tag => EF.Functions.Like(tag.String, pattern)));
            }
            return packages;
        }
    }
}
