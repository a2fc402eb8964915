using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.Models;

/// <summary>Plan step: install <see cref="Packages"/> (files, or add-ons from their channel's repositories) into <see cref="TargetInstallation"/>.</summary>
public sealed record InstallPackagesAction(Installation? TargetInstallation, IReadOnlyList<PackageInfo> Packages) : IInstallerAction;

/// <summary>Plan step: uninstall the add-ons <see cref="Packages"/> from <see cref="TargetInstallation"/>.</summary>
public sealed record UninstallPackagesAction(Installation? TargetInstallation, IReadOnlyList<PackageInfo> Packages) : IInstallerAction;

public sealed partial class Installation
{
    public AddOn? FindAddOn(Func<AddOn, bool> match) => AddOns.FirstOrDefault(match);

    /// <summary>Installs the add-ons of the list ("ID" or "ID/VERSION": at least that version) from the installation's channel; false at the first that is not installed.</summary>
    public async Task<bool> InstallPackagesAsync(string? packages)
    {
        foreach (var id in packages.ListAddOnPackageIds())
            if (!await InstallPackages(id.Key.ToString(), id.Version.ToString(), false, Channel ?? PackageRepository.OnlineChannel).ConfigureAwait(false))
                return false;
        return true;
    }
}
