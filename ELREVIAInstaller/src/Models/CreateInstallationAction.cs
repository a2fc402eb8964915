using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.Models;

/// <summary>What a new installation is made of: its name, the product version (a project installation: the project's system version), the add-ons (by number), and the profiles and targets to connect it to.</summary>
public sealed class CreateInstallationInitModel
{
    public string InstallationName { get; init; } = "";
    public IProductId? ProductId { get; init; }
    public IReadOnlyCollection<int> AddOns { get; init; } = [];
    public bool IsProjectInstallation { get; init; }
    /// <summary>The system version a project asks for, where it names one; else <see cref="ProjectSysVersion"/>, the one it was saved with.</summary>
    public string? SysVersionForProject { get; init; }
    public string? ProjectSysVersion { get; init; }
    public IReadOnlyList<string> AddToProfiles { get; init; } = [];
    /// <summary>Installations of the same product take the new one as their gateway.</summary>
    public bool UseAsGateway { get; init; }
    public bool? WithTarget { get; init; }
    public IReadOnlyList<string> Targets { get; init; } = [];
}

public sealed record CreateInstallationModel(CreateInstallationInitModel CreateInstallationInitModel);

/// <summary>Plan step: create the installation <see cref="model"/> describes; <see cref="TargetInstallation"/> is the existing one a clashing name may stand for, <see cref="Simulate"/> only checks.</summary>
public sealed record CreateInstallationAction(CreateInstallationModel model, Installation? TargetInstallation = null, bool Simulate = false, IInstallationProvider? InstallationProvider = null) : IInstallerAction;
