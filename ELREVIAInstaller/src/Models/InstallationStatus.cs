using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Models;

public enum InstallationStatus { Unknown, UpToDate, UpgradeAvailable, NeedSolutionPacks }

/// <summary>A setup version as a package: its product line ("NAME GENERATION VARIANT") and version.</summary>
public sealed record InstallationPackageId(string MetadataKey, SemanticVersion Version) : IProductId
{
    public string KeyString => MetadataKey;
    public string VersionString => Version.ToString();
    public override string ToString() => $"{MetadataKey} {Version}";
}

/// <summary>The setup an installation was made from, as a package.</summary>
public sealed record InstallationPackageData(string PackageKey, SemanticVersion PackageVersion)
{
    public InstallationPackageId PackageId => new(PackageKey, PackageVersion);
}

/// <summary>The packages a newer setup needs that the repositories do not hold.</summary>
public sealed class SolutionPackData
{
    public IProductId? NewInstallationProductId { get; init; }
    public IReadOnlyList<string> MissingSolutionPacks { get; init; } = [];
}

/// <summary>What the installations page found out about an installation.</summary>
public sealed partial class Installation
{
    /// <summary>The installation's setup as a package: its product line and setup version.</summary>
    public InstallationPackageData Data => new(ProductId.Key.KeyString, SemanticVersion.TryParse(Description.Version, out var v) ? v : SemanticVersion.Zero);
    public InstallationStatus Status { get; set; }
    public IProductId? NewInstallationProductId { get; set; }
    public IProductId? NewUnannouncedInstallationProductId { get; set; }
    public SolutionPackData? SolutionPackData { get; set; }

    /// <summary>A copy of the installation (read from its folder again) with another status and, if given, the newer setup.</summary>
    public Installation With(InstallationStatus status, IProductId? newInstallationProductId = null) => new(_factory, Id.Location)
    {
        Status = status, NewInstallationProductId = newInstallationProductId ?? NewInstallationProductId,
        NewUnannouncedInstallationProductId = NewUnannouncedInstallationProductId, SolutionPackData = SolutionPackData
    };
}
