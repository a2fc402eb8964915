/*
 * Finds which setups in the configured setup repositories suit a requested product id. Every query
 * goes through Suitable. It takes the setups of the given repositories and keeps those whose key,
 * version and channel match the id. ProductSearchProvider and ProductSearchService only pass the
 * context on to each new Product.
 */
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Repositories;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Models;

/// <summary>A requested product and the setups that suit it.</summary>
public sealed class Product
{
    private readonly InstallerContext _context;

    internal Product(ProductId id, InstallerContext context) { Id = id; _context = context; }

    public ProductId Id { get; }

    /// <summary>Every suitable setup version (hotfixes and builds included), oldest first.</summary>
    public IEnumerable<PatchId> GetSuitablePatchIds(IEnumerable<ChannelRepository<ISetupRepository>> repositories) =>
        Suitable(repositories).Select(s => s.PatchId).Distinct();

    /// <summary>The newest suitable setup of each product line; empty when none suits.</summary>
    public IEnumerable<PatchId> GetSuitablePatchIdsOrEmpty(IEnumerable<ChannelRepository<ISetupRepository>> repositories) =>
        Suitable(repositories).GroupBy(s => s.ProductId).Select(g => g.Last().PatchId).Distinct();

    /// <summary>
    /// True when any suitable setup in the context's repositories has a bit width that the system's
    /// capabilities support. The check runs synchronously, so the returned task is already
    /// complete.
    /// </summary>
    public Task<bool> CanCreateInstallation(IInstallerServices services) =>
        Task.FromResult(Suitable(_context.SetupRepositories).Any(s => InstallerServices.Supports(services.GetSystemCapabilities(), s.ProductId.Bit)));

    /// <summary>
    /// The match checks the product name, generation, bits, customization, version prefix and
    /// channel.
    /// </summary>
    private IEnumerable<SetupArtifact> Suitable(IEnumerable<ChannelRepository<ISetupRepository>> repositories) =>
        InstallerContext.Setups(repositories).Where(s => Id.Matches(s.Key, s.Version.Value, s.Repository.Channel));
}

public sealed class ProductSearchService(InstallerContext context)
{
    public Task<Product> GetProduct(ProductId id) => Task.FromResult(new Product(id, context));
}

public sealed class ProductSearchProvider(InstallerContext context)
{
    public ProductSearchService GetService() => new(context);
}
