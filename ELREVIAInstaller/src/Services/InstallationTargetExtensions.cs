using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

/// <summary>An installation's product line and installed setup version, as an update search starts from.</summary>
public sealed record SetupMetadata(IProductId? Product, string? Version);

/// <summary>Setups of a product line newer than a version, in a channel.</summary>
public sealed record SetupSearchCriteria(ProductId Product, string Version, string? Channel);

public sealed record SetupSearchResult(ArtifactId<SetupKey, SetupVersion> ArtifactId, SetupArtifact Setup);

/// <summary>What the window program does with the installations and setups.</summary>
public static class InstallationTargetExtensions
{
    extension(IInstallationTarget target)
    {
        public IEnumerable<Installation> Installations => target.GetInstallations();
    }

    /// <summary>Starts the installation's program with its own start arguments.</summary>
    public static Task StartSetup(this IInstallationTarget target, Installation? installation) =>
        installation is null ? Task.CompletedTask : installation.StartInstallation(null);

    /// <summary>True when a setup repository of the installation's channel holds a newer setup of its product line.</summary>
    public static bool CheckForUpdate(this IInstallationTarget target, Installation installation, out SetupMetadata metadata)
    {
        metadata = new SetupMetadata(installation.ProductId.Key, installation.Description.Version);
        return installation.Error is null && InstallerContext.Current is { } context && Newer(context.Setups(), installation.ProductId.Key, installation.Description.Version, installation.Channel).Any();
    }

    public static Task<IReadOnlyList<SetupSearchResult>> GetArtifactsAsync(this ISetupRepositoryProvider provider, SetupSearchCriteria criteria, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<SetupSearchResult>>(() => Newer(InstallerContext.Setups(provider.GetReadOnlyService()), criteria.Product.Key, criteria.Version, criteria.Channel)
            .Select(s => new SetupSearchResult(new ArtifactId<SetupKey, SetupVersion>(s.Key, s.Version), s)).ToList(), cancellationToken);

    /// <summary>Makes a new installation of the (newer) setup with the installation's add-ons, beside it, named "NAME VERSION".</summary>
    public static async Task<Installation> CreateUpdatedInstallationAsync(this IInstallationTarget target, Installation installation, ArtifactId<SetupKey, SetupVersion> setup)
    {
        var context = InstallerContext.Current ?? throw new InvalidOperationException("No setup repositories are configured.");
        var artifact = context.Setups().FirstOrDefault(s => s.Key.Equals(setup.Key) && s.Version.Equals(setup.Version))
                       ?? throw new KeyNotFoundException($"The setup {setup} is in no setup repository.");
        var name = $"{installation.Name} {setup.Version}";
        var folder = Path.Combine(Path.GetDirectoryName(installation.Id.Location)!, name);
        var pending = await new InstallationFactory(context).CreateAsync(artifact, InstallationLocation.FromCustomFolder(new DirectoryInfo(folder)), installation.AddOns.Select(a => a.AddOnKey.Id).ToList(),
            o => { o.Name = name; o.Priority = installation.Description.Priority; }).ConfigureAwait(false);
        pending.Create(installation.Description.StartArgs);
        return target.GetInstallation(pending.Directory).Value;
    }

    private static IEnumerable<SetupArtifact> Newer(IEnumerable<SetupArtifact> setups, ProductId product, string version, string? channel) =>
        setups.Where(s => s.Repository.Serves(channel) && string.Equals(s.ProductId.ProductName, product.ProductName, StringComparison.OrdinalIgnoreCase)
                          && s.ProductId.Key with { ProductName = product.ProductName } == product && s.Version.CompareTo(new SetupVersion(version)) > 0);
}
