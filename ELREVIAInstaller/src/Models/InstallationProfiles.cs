using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

using ELREVIA.Installer.Interfaces;

namespace ELREVIA.Installer.Interfaces
{
    /// <summary>An installation as a project is opened with it: the profile folder it starts the project in.</summary>
    public interface IInstallation
    {
        string DistributionFolder { get; set; }
    }
}

namespace ELREVIA.Installer.Models
{

/// <summary>Which project profiles (product line, customization, tools version) an installation serves.</summary>
public sealed partial class Installation : IInstallation
{
    private string? _distributionFolder;

    public InstallationId ID => Id;

    /// <summary>The installation's folder.</summary>
    public string Location => Id.Location;

    /// <summary>The profile folder projects are started in: the one chosen for a project, else the product line ("NAME GENERATION[ CUSTOMIZATION]").</summary>
    public string DistributionFolder
    {
        get => _distributionFolder ?? string.Join(" ", new[] { ProductId.ProductName, ProductId.Generation, ProductId.Customization }.Where(s => !string.IsNullOrEmpty(s)));
        set => _distributionFolder = value;
    }

    /// <summary>The folder of the installation's product customization; null for the uncustomized product.</summary>
    public DirectoryInfo? CustomizationDirectory => ProductId.Customization is { Length: > 0 } c ? new DirectoryInfo(Path.Combine(Id.Location, c)) : null;

    /// <summary>The installed add-on packages, each with its file in the installation.</summary>
    public IReadOnlyList<PackageInfo> Packages => Description.AddOns.Select(a =>
        new PackageInfo(new ArtifactId<PackageKey, SemanticVersion>(ParseKey(a.Key), SemanticVersion.Parse(a.Version))) { FilePath = Path.Combine(Id.Location, a.File), Name = a.Name }).ToList();

    /// <summary>The profile belongs to this installation's product line: it starts with the installation's profile folder name.</summary>
    public bool MatchesCustomizationDistributionFolder(string? profile) =>
        profile is not null && profile.StartsWith(DistributionFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The tools version is the installation's setup version ("generation.version") or a prefix of it.</summary>
    public bool MatchesCustomizationToolsVersion(string? toolsVersion) =>
        !string.IsNullOrEmpty(toolsVersion) && (Version.Value == toolsVersion || Version.Value.StartsWith(toolsVersion + ".", StringComparison.Ordinal));

    /// <summary>This installation holds every add-on of <paramref name="addOns"/> (those of <paramref name="other"/> when none are given), in at least that version.</summary>
    public bool HasMatchingAddOns(Installation other, IEnumerable<ArtifactId<PackageKey, SemanticVersion>>? addOns) =>
        (addOns ?? other.Packages.Select(p => p.ArtifactId)).All(a => Packages.Any(p => p.PackageKey.Equals(a.Key) && p.Version >= a.Version));

    /// <summary>A package key as installation.json keeps it ("GUID;ID2", a GUID or an ID2).</summary>
    internal static PackageKey ParseKey(string key)
    {
        var parts = key.Split(';', 2);
        return parts.Length == 2 ? new PackageKey { Id = Guid.Parse(parts[0]), Id2 = parts[1] } : new PackageKey(key, SemanticVersion.Zero);
    }
}
}
