/*
 * Turns product ids into the text they are shown with. An installation lists its one product id,
 * ProductIdTexts joins ids with commas, and InstallationPartModel keeps one display cache per id.
 */
using System.Collections.Concurrent;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Models
{
    public sealed partial class Installation
    {
        /// <summary>The product lines of the installation (one: that of its setup).</summary>
        public IReadOnlyList<ProductId> ProductIds => [ProductId];
    }
}

namespace ELREVIA.Installer.Core.Util
{
    public static class ProductIdTexts
    {
        public static string ToPrettyString(this IEnumerable<ProductId> productIds) => string.Join(", ", productIds);
    }
}

namespace ELREVIA.Installer.Services
{
    public sealed record ProductIdModel(string DisplayName);

    public sealed record ProductIdDisplayCache(ProductIdModel ProductIdModel);

    /// <summary>The names product ids are shown with; made once per id.</summary>
    public interface IInstallationPartModel
    {
        ProductIdDisplayCache CreateModelDisplayCache(ProductId productId);
    }

    public sealed class InstallationPartModel : IInstallationPartModel
    {
        /// <summary>
        /// Keys use record equality, so ids of the same type with equal members share one entry.
        /// Under contention GetOrAdd may run the factory twice, but it stores only one result.
        /// </summary>
        private readonly ConcurrentDictionary<ProductId, ProductIdDisplayCache> _cache = new();

        public ProductIdDisplayCache CreateModelDisplayCache(ProductId productId) => _cache.GetOrAdd(productId, id => new(new ProductIdModel(id.ToString())));
    }
}
