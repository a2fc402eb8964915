/*
 * Runs download and install work in the background and reports it through ObservableTask objects
 * that the caller gets back at once. Each public method creates its observable and hands the work
 * to FireAndForget together with that observable. It then returns without waiting.
 * DownloadAndInstallPackage chains a download and an install. Shared semaphores limit how many of
 * each can run across calls. ResolveAllDependencies installs plain packages in one repository call
 * and then, add-on by add-on, the dependencies of each add-on and then the add-on itself,
 * recursing through InstallPackagesChecked.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services;

public sealed partial class InstallationTaskProvider : IInstallationTaskProvider
{
    public ObservableTask DownloadPackages(string channel, PackageInfo[] packages, string targetFolder)
    {
        var observable = new ObservableTask("Download packages to local storage", true);
        // The observable is returned before any download starts, and progress arrives through its
        // Update calls.
        FireAndForget(() => DownloadPackagesTask(channel, packages, targetFolder, observable), observable);
        return observable;
    }

    public ObservableTask InstallPackages(PackageInfo[] packages, IInstallationInfo target, IEnumerable<string> targetProfiles)
    {
        var observable = new ObservableTask("Install packages", true);
        FireAndForget(async () =>
        {
            foreach (var package in packages)
            {
                // A package is installed only if its file name splits into a name and a non-null
                // version, an installation is assigned the package's profile, that installation
                // has an install path, and the file exists. Otherwise it is skipped without a
                // message.
                if (PackageFileHelper.SplitPackageId(package.FilePath) is var (packageName, v) && v is not null &&
                    target.Installations.FirstOrDefault(inst => inst.AssignedProfile == package.Profile) is { } installation &&
                    installation.InstallPath is not null &&
                    PackageExists(package.FilePath!))
                {
                    observable.Update(new { Description = $"Install package {package.FilePath}" });

                    await Task.Run(() => installation.InstallPackage(package.FilePath)).ConfigureAwait(false);

                    // Each requested profile the installation supports overwrites AssignedProfile,
                    // so the last supported one wins. For example, profiles ["A", "B"] with both
                    // supported end as "B".
                    if (installation.Error is null)
                        foreach (string profile in targetProfiles)
                            installation.AssignedProfile = installation.SetupProfiles?.Contains(profile) ?? false ? profile : installation.AssignedProfile;
                }
            }
            // The result is true even when every package was skipped.
            return true;
        }, observable);
        return observable;
    }

    /// <summary>
    /// Returns both observables at once. The install part waits for the download part's local path.
    /// The two semaphores passed in cap how many downloads and installs run at the same time across
    /// all calls that share them.
    /// </summary>
    public (ObservableTask DownloadPackages, ObservableTask InstallPackages) DownloadAndInstallPackage(string channel, PackageInfo packageInfo, Installation targetInstallation, IEnumerable<string> targetProfiles, SemaphoreSlim downloadSemaphore, SemaphoreSlim installSemaphore)
    {
        var downloadTask = new ObservableTask(descriptionWhenEnqueued: $"queued for download", false);
        var installationTask = new ObservableTask(descriptionWhenEnqueued: $"queued for installation", false);

        var packageDownloadTask = FireAndForget(async () =>
        {
            PackageFileHelper.SplitPackageId(packageInfo.FilePath, out var packageName, out var packageVersion);
            // Downloads go to a Packages subfolder below the target's install path.
            var targetFolder = targetInstallation.InstallPath + "\\Packages\\";

            void HandleProgressUpdate(object? _, RepositoryProgressInfo rpi)
                => downloadTask.Update(new { Description = $"downloaded {rpi.PercentDone}%" });

            var progress = new RepositoryProgress();
            progress.ProgressUpdate += HandleProgressUpdate;

            // The state shows WaitingForQueue while the task waits for a free download slot.
            downloadTask.State = TaskState.WaitingForQueue;
            // The slot is released whether the download succeeds or fails.
            await downloadSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                downloadTask.Update(new { Description = $"started download {packageName}, version: {packageVersion}", State = TaskState.Busy });
                var localPath = await packageInfo.DownloadPackageWithDependencies(channel, progress, targetFolder: targetFolder).ConfigureAwait(false);
                downloadTask.Update(new { Description = "finished download" });

                progress.ProgressUpdate -= HandleProgressUpdate;

                return localPath;
            }
            finally
            {
                downloadSemaphore.Release();
            }
        }, downloadTask);

        var packageInstallTask = FireAndForget(async () =>
        {
            // The install does not queue for its slot until the download has produced its local
            // path.
            string localPath = await packageDownloadTask.ConfigureAwait(false);

            installationTask.State = TaskState.WaitingForQueue;
            await installSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // The same checks as in InstallPackages apply, but to the downloaded file and the
                // given installation.
                if (PackageFileHelper.SplitPackageId(localPath) is var (packageName, v) && v is not null &&
                    targetInstallation.InstallPath is not null &&
                    PackageExists(localPath))
                {
                    installationTask.Update(new { Description = $"installing {Path.GetFileName(localPath)}", State = TaskState.Busy });
                    await targetInstallation.InstallPackage(localPath).ConfigureAwait(false);
                    installationTask.Update(new { Description = "installed" });

                    if (targetInstallation.Error is null)
                    {
                        foreach (var profile in targetProfiles)
                            targetInstallation.AssignedProfile = targetInstallation.SetupProfiles?.Contains(profile) ?? false ? profile : targetInstallation.AssignedProfile;
                        // The message lists every requested profile, including ones the
                        // installation did not support.
                        installationTask.Update(new { Description = $"assigned profiles: {string.Join(", ", targetProfiles)}"});
                    }
                }
            }
            finally
            {
                // The slot is released whether the checks skip the install, it succeeds or it
                // throws.
                installSemaphore.Release();
            }
            return true;
        }, installationTask);
        return (downloadTask, installationTask);
    }

    public ObservableTask ResolveAllDependencies(Installation target, IList<PackageInfo> packages, ILocalPackageHandler packageHandler, string? channel = default)
    {
        var observableTask = new ObservableTask("Resolve all dependencies");
        FireAndForget(async () =>
        {
            await InstallPackagesChecked(target, packages, packageHandler, channel).ConfigureAwait(false);
            return true;
        }, observableTask);
        return observableTask;
    }

    /// <summary>
    /// Works out which requested packages are add-ons: already installed or requested packages
    /// whose ArtifactId is among the requested or optional packages and which carry the AddOn flag.
    /// This query is lazy and is evaluated again at each use.
    /// </summary>
    private async Task InstallPackagesChecked(Installation target, IList<PackageInfo> packages, ILocalPackageHandler packageHandler, string? channel)
    {
        var currentTargetPackages = target.Packages ?? Enumerable.Empty<PackageInfo>();

        var requestedAddOns = currentTargetPackages
            .Concat(packages)
            .Where(package => packages.Select(p => p.ArtifactId).Contains(package.ArtifactId) || target.OptionalPackages!.Any(p => p.ArtifactId == package.ArtifactId))
            .Where(package => package.AddOn);

        var repository = new FileSystemRepositoryHandler(target.InstallPath!);

        // Before anything else, the customization package is installed if missing. Its installer
        // comes from the first customization whose file name starts with "DefaultPaths" and has no
        // dot. A null installer raises FileNotFoundException.
        if (!repository.InstalledPackages.Any(installed => installed.ArtifactId.PackageKey == "Elrevia.Hidden.InstallationCustomization"))
            await repository.InstallPackage(target.Customizations?.First(DefaultPathCustomization => (DefaultPathCustomization.FileName?.StartsWith("DefaultPaths") ?? false) && !DefaultPathCustomization.FileName.Contains('.')).Installer ?? throw new FileNotFoundException($"Customization installer not found in {target.InstallPath}")).ConfigureAwait(false);

        // Non-add-on packages go in one call, with file names resolved under the install path and
        // the handler's channel used when none is given.
        await repository.InstallPackages(file => Path.Combine(target.InstallPath!, file), channel ?? packageHandler.Channel, packages.Where(package => !requestedAddOns.Select(p => p.ArtifactId).Contains(package.ArtifactId)), Enumerable.Empty<ArtifactId<PackageKey, SemanticVersion>>()).ConfigureAwait(false);
        foreach (var addOn in requestedAddOns)
            await InstallAddOnChecked(target, addOn, packageHandler, channel ?? packageHandler.Channel).ConfigureAwait(false);
    }

    /// <summary>
    /// Installs an add-on's dependencies first, through the recursive InstallPackagesChecked call,
    /// and then installs the add-on into the Setup\Addons folder if the target lists it.
    /// </summary>
    private async Task InstallAddOnChecked(Installation target, PackageInfo package, ILocalPackageHandler packageHandler, string channel)
    {
        await InstallPackagesChecked(target, packageHandler.GetDependencies(package, target), packageHandler, channel).ConfigureAwait(false);
        if (target.AddOns?.FirstOrDefault(p => p.ArtifactId == package.ArtifactId) is { } addOn)
        {
            await addOn.InstallDownloadInSetup(target.InstallPath + @"\Setup\Addons", channel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Downloads the packages one after another into the target folder and always returns true once
    /// all have finished.
    /// </summary>
    public async Task<bool> DownloadPackagesTask(string channel, PackageInfo[] packages, string targetFolder, ObservableTask observable)
    {
        int previousPercentDone = 0;
        var progress = new RepositoryProgress();
        progress.ProgressUpdate += (a, rpi) =>
        {
            // The highest percentage so far is shared across all packages. After the first package
            // reaches 100, a later package's 40% is not reported.
            if (rpi.PercentDone > previousPercentDone)
            {
                observable.Update(new { Description = $"Download {rpi.PercentDone}%" });
                previousPercentDone = rpi.PercentDone;
            }
        };

        foreach (var package in packages)
        {
            observable.Update(new { Description = $"Download {package.Name} ({package.PackageKey}), Version: {package.Version}" });
            await package.DownloadPackageWithDependencies(channel, progress, targetFolder).ConfigureAwait(false);
        }
        return true;
    }
}
