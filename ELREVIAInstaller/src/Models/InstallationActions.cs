namespace ELREVIA.Installer.Models;

/// <summary>Plan step: remove <see cref="TargetInstallation"/>.</summary>
public sealed record RemoveInstallationAction(Installation? TargetInstallation) : IInstallerAction;
