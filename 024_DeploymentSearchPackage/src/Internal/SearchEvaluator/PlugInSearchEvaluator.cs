/*
 * Filters packages by plug-in criteria without running any query itself. For each plug-in
 * criterion it builds a filtered PlugIns query and, for each type criterion, a filtered Types
 * subquery. It then keeps only the packages whose IDs appear among the matching plug-ins' package
 * IDs. Criteria are chained with Where, so every one must hold, but different plug-ins of one
 * package may meet different criteria. The result stays an IQueryable, which EF Core turns into
 * one SQL statement when the caller enumerates it. Callers must check IsRelevant first, because
 * Search reads PlugIns without a null check.
 */
namespace Deployment.Search.Package.Internal.SearchEvaluator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using Deployment.Search.Package.Internal.Entity;
    using Deployment.Search.Package.SearchCriteria;
    using Deployment.Search.Internal;
    using Microsoft.EntityFrameworkCore;

    internal class PlugInSearchEvaluator : ISearchEvaluator<PackageSearchCriteria, PPackage>
    {
        /// <summary>
        /// The returned query belongs to this context and can only be enumerated while the context
        /// is alive.
        /// </summary>
        private readonly PackageSearchDbContext _dbContext;

        public PlugInSearchEvaluator(PackageSearchDbContext dbContext)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        public bool IsRelevant(PackageSearchCriteria searchCriteria)
        {
            // An empty but non-null list is still relevant. Search then adds no filter and returns
            // every package.
            return searchCriteria.PlugIns != null;
        }

        /// <summary>
        /// A package matches when each plug-in criterion is met by one of its plug-ins: every set
        /// field matches, text fields as patterns, and each type criterion by one of its types.
        /// </summary>
        public IEnumerable<PPackage> Search(PackageSearchCriteria searchCriteria)
        {
            IQueryable<PPackage> packages = _dbContext.Packages;
            foreach (var criterion in searchCriteria.PlugIns)
            {
                // A fresh plug-in query for each criterion keeps one criterion's conditions from
                // mixing with the next.
                var plugIns = _dbContext.PlugIns.AsQueryable();
                // Each Like call returns the query unchanged when that criterion field is null, so
                // unset fields do not filter.
                plugIns = Like(plugIns, pi => pi.AssemblyNameLower, criterion.AssemblyName);
                plugIns = Like(plugIns, pi => pi.TitleLower, criterion.Title);
                plugIns = Like(plugIns, pi => pi.DescriptionLower, criterion.Description);
                plugIns = Like(plugIns, pi => pi.CompanyLower, criterion.Company);
                plugIns = Like(plugIns, pi => pi.ProductLower, criterion.Product);
                plugIns = Like(plugIns, pi => pi.CopyrightLower, criterion.Copyright);
                plugIns = Like(plugIns, pi => pi.TrademarkLower, criterion.Trademark);
                // Nullable criterion values filter only when they are set.
                if (criterion.ProcessorArchitecture != null) plugIns = plugIns.Where(pi => pi.ProcessorArchitecture == criterion.ProcessorArchitecture.Value);
                if (criterion.APLayer != null) plugIns = plugIns.Where(pi => pi.APLayer == criterion.APLayer);
                if (criterion.Guid != null) plugIns = plugIns.Where(pi => pi.Guid == criterion.Guid.Value);
                if (criterion.Version != null) plugIns = plugIns.Where(pi => pi.Version == criterion.Version);
                foreach (var data in criterion.LicenseProtectionData ?? Array.Empty<string>())
                {
                    // Stored "A1;B2" becomes ";A1;B2;". That contains ";B2;" but not ";B;", so
                    // partial entries do not match. Each requested entry adds its own Where, so
                    // all of them must be present.
                    plugIns = plugIns.Where(pi => (";" + pi.LicenseProtectionData + ";").Contains(";" + data + ";"));
                }
                foreach (var type in criterion.Types ?? Array.Empty<PackageSearchType>())
                {
                    // A plug-in passes this type criterion if any one of its types meets all of
                    // the type's conditions.
                    var types = _dbContext.Types.AsQueryable();
                    if (type.Guid != null) types = types.Where(t => t.Guid == type.Guid.Value);
                    types = Like(types, t => t.Name, type.FullName);
                    types = Like(types, t => t.SystemItf, type.SystemInterface);
                    // Each interface becomes a LIKE pattern before the query is built, and each
                    // adds its own filter. A type must match every listed interface, through any
                    // of its TypeInterfaces rows.
                    foreach (var itf in (type.Interfaces ?? Array.Empty<string>()).Select(SqlUtils.ConvertToSqlLikeString))
                    {
                        types = types.Where(t => t.TypeInterfaces.Any(ti => EF.Functions.Like(ti.Interface.Name, itf)));
                    }
                    // A subquery of plug-in IDs. It is translated into SQL, not loaded into
                    // memory.
                    var typePlugIns = types.Select(t => t.PlugIn.Id);
                    plugIns = plugIns.Where(pi => typePlugIns.Contains(pi.Id));
                }
                // Package IDs of the plug-ins still matching. Each criterion narrows the package
                // query again.
                var plugInPackages = plugIns.Select(pi => pi.Package.Id);
                packages = packages.Where(package => plugInPackages.Contains(package.Id));
            }
            // Still deferred. A criterion list that is empty leaves this as the full Packages set.
            return packages;
        }

        /// <summary>
        /// Filters by a * and ? pattern when one is given; SQLite's LIKE ignores the case of the
        /// columns that have no lowercased copy.
        /// </summary>
        private static IQueryable<T> Like<T>(IQueryable<T> query, Expression<Func<T, string>> column, string pattern)
        {
            // No pattern means no filter, which lets callers pass unset criterion fields straight
            // through.
            if (pattern == null)
            {
                return query;
            }
            var likePattern = SqlUtils.ConvertToSqlLikeString(pattern);
            // Reading the value through a captured variable makes EF Core send the pattern as an
            // SQL parameter instead of inlining it as a constant.
            Expression<Func<string>> parameter = () => likePattern;
            // Builds EF.Functions.Like(column, pattern) by hand. The body of the caller's column
            // lambda becomes the first argument.
            var like = Expression.Call(typeof(DbFunctionsExtensions), "Like", null,
                Expression.Constant(EF.Functions), column.Body, parameter.Body);
            // Reuses the column lambda's parameter, so the column body inside the call stays bound
            // to it.
            return query.Where(Expression.Lambda<Func<T, bool>>(like, column.Parameters));
        }
    }
}
