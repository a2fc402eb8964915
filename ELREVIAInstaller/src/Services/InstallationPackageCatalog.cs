using Deployment.Repository.Setup;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Repositories;

namespace ELREVIA.Installer.Services;

public sealed record CatalogSetup(InstallationPackageId Id);

/// <summary>The configured setups as the packages installations are made from (the installations page compares installations with them).</summary>
public sealed class InstallationPackageCatalog(IEnumerable<ChannelRepository<ISetupRepository>> repositories)
{
    public IEnumerable<CatalogSetup> Setups => InstallerContext.Setups(repositories).Where(s => s.SemanticVersion is not null)
        .Select(s => new CatalogSetup(new InstallationPackageId(s.ProductId.Key.KeyString, s.SemanticVersion!)));

    /// <summary>The newest setup of each product line in the channel.</summary>
    public IEnumerable<InstallationPackageId> GetAllLatestPackageIds(string? channel) =>
        InstallerContext.Setups(repositories.Where(r => r.Serves(channel))).Where(s => s.SemanticVersion is not null)
            .GroupBy(s => s.ProductId.Key.KeyString).Select(g => new InstallationPackageId(g.Key, g.Max(s => s.SemanticVersion)!));

    /// <summary>The packages a setup needs besides itself: the configured setups are complete folders and name none.</summary>
    public IEnumerable<PackageDownload> ResolveSetupPackages(InstallationPackageId setup, SetupContext context) => [];
}

/// <summary>Whether the repositories are set up from the settings yet.</summary>
public sealed record RepositoryConfiguration(bool IsConfigured);

public static class InstallationPackageCatalogExtensions
{
    extension(IPackageRepositoryProvider provider)
    {
        /// <summary>The setups of the configured setup repositories, as packages.</summary>
        public InstallationPackageCatalog DefaultPackageRepository => new(InstallerContext.Current?.SetupRepositories ?? []);
    }

    extension(ISetupRepositoryProvider provider)
    {
        /// <summary>The setups of this provider's repositories, as packages; null when it has none.</summary>
        public InstallationPackageCatalog? DefaultSetupRepository => provider.GetReadOnlyService() is { Count: > 0 } repositories ? new(repositories) : null;
        /// <summary>Configured once the engine has read the repository settings.</summary>
        public RepositoryConfiguration OpenSourcePackage => new(InstallerContext.Current is not null);
    }
}
