using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

/// <summary>Carries out the installation-level steps of installer plans.</summary>
public sealed partial class InstallationManagerFactory
{
    /// <summary>Removes the installation without asking; false when there is none.</summary>
    public Task<bool> RemoveInstallation(Installation? installation)
        => installation is null ? Task.FromResult(false) : installation.RemoveInstallation(false);
}
