using System.Reactive.Linq;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Repositories;

namespace ELREVIA.Installer.Services;

/// <summary>A setup version in a configured setup repository.</summary>
public sealed record SetupArtifact(ChannelRepository<ISetupRepository> Repository, SetupKey Key, SetupVersion Version)
{
    public ProductId ProductId { get; } = ProductId.FromVariant(Key.ProductName, Key.VersionString, Key.Variant);
    public PatchId PatchId => new PatchId($"{Key.VersionString}.{Version.Value}") with { ProductName = Key.ProductName, Bit = ProductId.Bit, Customization = ProductId.Customization };
    public SemanticVersion? SemanticVersion => SemanticVersion.TryParse(Version.Value, out var v) ? v : null;
    public string Directory => ((LocalSetupRepository)Repository.Repository).GetDirectory(Key, Version);
}

/// <summary>An add-on version (package with a numeric id) in a configured package repository.</summary>
public sealed record PackageArtifact(ChannelRepository<IPackageRepository> Repository, PackageKey Key, int Id, SemanticVersion Version)
{
    /// <summary>Serves the channel and the product generation (numeric id); a repository without them serves all.</summary>
    public bool Fits(string? channel, int numericId) =>
        Repository.Serves(channel)
        && (Repository.Product is null || ProductId.GenerationNumber(Repository.Product) == numericId);
}

/// <summary>The configured repositories, as the engine's services see them.</summary>
public sealed class InstallerContext(ISetupRepositoryProvider setups, IPackageRepositoryProvider packages)
{
    /// <summary>The context made last from the host's services: the configured repositories of this run.</summary>
    public static InstallerContext? Current { get; internal set; }

    public IReadOnlyList<ChannelRepository<ISetupRepository>> SetupRepositories => setups.GetReadOnlyService();
    public IReadOnlyList<ChannelRepository<IPackageRepository>> PackageRepositories => packages.GetReadOnlyService();

    public IEnumerable<SetupArtifact> Setups() => Setups(SetupRepositories);

    /// <summary>Setups in version order within each key.</summary>
    public static IEnumerable<SetupArtifact> Setups(IEnumerable<ChannelRepository<ISetupRepository>> repositories) =>
        from r in repositories
        from key in r.Repository.EnumerateKeys().ToEnumerable()
        from id in r.Repository.EnumerateVersions(key).ToEnumerable().Order(new VersionOrder(r.Repository.ArtifactHandler.VersionComparer))
        select new SetupArtifact(r, key, id.Version);

    public IEnumerable<PackageArtifact> Packages() =>
        from r in PackageRepositories
        from key in r.Repository.EnumerateKeys().ToEnumerable()
        where int.TryParse(key.Id2, out _)
        from id in r.Repository.EnumerateVersions(key).ToEnumerable()
        select new PackageArtifact(r, key, int.Parse(key.Id2), id.Version);

    private sealed class VersionOrder(IComparer<SetupVersion> comparer) : IComparer<Deployment.Repository.ArtifactId<SetupKey, SetupVersion>>
    {
        public int Compare(Deployment.Repository.ArtifactId<SetupKey, SetupVersion>? x, Deployment.Repository.ArtifactId<SetupKey, SetupVersion>? y) => comparer.Compare(x?.Version, y?.Version);
    }
}
