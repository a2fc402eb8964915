using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.Update;

/// <summary>An installation provider that hands its work to another; its type tells how its installations are made.</summary>
public abstract class InstallationProviderDecorator(IInstallationProvider inner) : IInstallationProvider
{
    public Task<bool> Update(IProgress<Deployment.Repository.RepositoryProgressInfo> progress, int longProcessLines, string? thumbprint, bool skipCertValidation, bool interactive)
        => inner.Update(progress, longProcessLines, thumbprint, skipCertValidation, interactive);
    public PackageSession GetOrCreate(string name, string channel, IProgress<Deployment.Repository.RepositoryProgressInfo> progress, uint longProcessLines)
        => inner.GetOrCreate(name, channel, progress, longProcessLines);
}

/// <summary>The provider of installations made by running a setup process: the self-update shows its progress through it.</summary>
public sealed class ProcessInstallationProvider(IInstallationProvider inner) : InstallationProviderDecorator(inner);
