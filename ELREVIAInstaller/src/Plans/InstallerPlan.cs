using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Models;

/// <summary>One step of an installer plan; a runner is registered per action type.</summary>
public interface IInstallerAction
{
}

public enum InstallationOrigin { None, Local, Repository }

/// <summary>A package of a plan whose signature is missing, and where it is installed from / available from.</summary>
public sealed record UnsignedPackage(string Name, InstallationOrigin InstalledOrigin, InstallationOrigin AvailableOrigin);

/// <summary>What one installer run changes: add-ons to add, remove and update, setups to install and uninstall, and the actions that do it.</summary>
public record InstallerPlan(string Name, string Description) : IInstallerAction
{
    public string? Header { get; init; }
    public IReadOnlyList<ArtifactId<PackageKey, SemanticVersion>> AddOnsToAdd { get; init; } = [];
    public IReadOnlyList<ArtifactId<PackageKey, SemanticVersion>> AddOnsToRemove { get; init; } = [];
    public IReadOnlyList<ArtifactId<PackageKey, SemanticVersion>> AddOnsToUpdate { get; init; } = [];
    public IReadOnlyList<ArtifactId<SetupKey, SetupVersion>> SetupVersionsToInstall { get; init; } = [];
    public IReadOnlyList<ArtifactId<SetupKey, SetupVersion>> SetupsToUninstall { get; init; } = [];
    public IReadOnlyList<UnsignedPackage> PackagesWithoutSignature { get; init; } = [];
    public IReadOnlyList<IInstallerAction> Actions { get; init; } = [];
    /// <summary>What the runners get along with the plan (e.g. the signature service the user confirmed with).</summary>
    public object? Data { get; init; }

    public InstallerPlan WithData(object? data) => this with { Data = data };
}

/// <summary>A plan as it is started: the plan and who started it.</summary>
public sealed record InstallerPlanAction(InstallerPlan Plan, string? Origin = null);

public sealed class InstallerPlanSerializationException(string message, Exception? inner = null) : Exception(message, inner);
