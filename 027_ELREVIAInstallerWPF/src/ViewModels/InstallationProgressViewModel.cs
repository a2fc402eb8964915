/*
 * Runs the actual installation for the packages chosen on the previous page and reports its
 * progress. ActivateAsync accepts a PackageInfo array, publishes an observable task and starts
 * DoWholeInstallation in the background. When that finishes, the main view model switches to the
 * completed page with the true or false outcome. The labels read the shared task provider's
 * Current task, which the steps replace as they move from download to installation to ready. If
 * the package manager's own package is among the packages, it is self-updated first and removed
 * from the list before the rest are installed.
 */
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ELREVIA.Installer.Implementations;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository.Package;
using Microsoft.Extensions.Logging;
using ELREVIA.Installer.Specialized.Utils;

namespace ELREVIA.Installer.WPF.ViewModels
{ 
    public sealed partial class InstallationProgressViewModel : AbstractInstallationProgressViewModel
    {
        private readonly IPackageManagerSelfUpdater packageManagerSelfUpdater;
        private readonly IPackageManagerService packageManagerService;
        private readonly IInstallationTaskProvider installationTaskProvider;
        private readonly IDialogService dialogService;
        private readonly ISettingsProvider settingsProvider;
        private readonly ILogger<InstallationProgressViewModel> logger;

        public int CurrentInstallationOverviewProgress { get; private set; }

        public string CurrentInstallationLabel
        {
            // Null when the provider has no current task.
            get => installationTaskProvider.Current?.Work;
        }

        public string DownloadLabel
        {
            get
            {
                // Every branch ends at the current task's Work text, or at null when there is no
                // current task.
                switch (installationTaskProvider.Current?.TaskDescription)
                {
                    case TaskDescription.PMInstall:
                    case TaskDescription.Packages:
                        return installationTaskProvider.Current?.Work;
                    default:
                        return CurrentInstallationLabel;
                }
            }
        }

        public string InstallationOverviewLabel
        {
            get
            {
                switch (installationTaskProvider.Current?.TaskDescription)
                {
                    case TaskDescription.Packages:
                        return installationTaskProvider.Current?.Work;
                    default:
                        return CurrentInstallationLabel;
                }
            }
        }

        public int CurrentDownloadProgress { get; private set; }
        public int CurrentInstallationProgress { get; private set; }
        public bool IsInstalling { get; set; }

        public bool IsPackageManagerUpdating
        {
            get
            {
                return installationTaskProvider.Current?.TaskDescription == TaskDescription.PMUpdate;
            }
            set
            {
                // Writing the flag switches the current task between the self-update and package
                // descriptions; it requires a current task, since Current is used here without a
                // null check.
                installationTaskProvider.Current.TaskDescription = value ? TaskDescription.PMUpdate : TaskDescription.Packages;
            }
        }

        public IAsyncCommand<string> CancelCommand { get; set; }

        public bool CanCancel { get; set; }

        public override IInstallationWizardMainViewModel MainModel { get; set; }

        public InstallationProgressViewModel(IPackageManagerSelfUpdater packageManagerSelfUpdater, IPackageManagerService packageManagerService, IInstallationTaskProvider installationTaskProvider, IDialogService dialogService, ISettingsProvider settingsProvider, ILogger<InstallationProgressViewModel> logger)
        {
            this.packageManagerSelfUpdater = packageManagerSelfUpdater;
            this.packageManagerService = packageManagerService;
            this.installationTaskProvider = installationTaskProvider;
            this.dialogService = dialogService;
            this.settingsProvider = settingsProvider;
            this.logger = logger;

            // Cancelling shows a message and then ends the whole process, so control never returns
            // to the wizard.
            CancelCommand = new AsyncCommand<string>(async reason => await CancelInstallation(reason));
        }

        public override Task ActivateAsync(object parameter)
        {
            switch (parameter)
            {
                case PackageInfo[] packages:
                {
                    installationTaskProvider.Current = new ObservableTask(LocalizableString.MakeFormat("Installing_0", packages.Select(package => package.Id.MetadataKey.ToProductKind().ToElreviaShort())), LocalizableString.Make("Packages"));
                    // The installation is started from the dispatcher but runs on the thread pool
                    // and is not awaited, so ActivateAsync returns at once; SwitchContent is later
                    // called from that background thread with the result.
                    Application.Current.Dispatcher.Invoke(() => _ = Task.Run(async () => MainModel.SwitchContent(nameof(InstallationCompletedViewModel), await DoWholeInstallation(packages))));
                    break;
                }
                default:
                    // Any other parameter is rejected; the exception message is the parameter's
                    // text or "null".
                    throw new ArgumentException(parameter?.ToString() ?? "null", nameof(parameter));
            }

            return Task.CompletedTask;
        }

        public override void Standby() { }

        internal void OnPackageDownloadError(Exception exception)
        {
            CurrentInstallationOverviewProgress = 0;
            CurrentInstallationProgress = 0;
        }

        internal void OnPackageInstallationProgress(TaskProgress progress)
        {
            // Overall and per-package percentages are cast to int for the bars, so a fractional
            // value such as 57.9 would show as 57.
            CurrentInstallationOverviewProgress =
                (int)progress.InstallationTaskInfo.InstallationPercentage;
            CurrentInstallationProgress =
                (int)progress.InstallationTaskInfo.PackageInstallationPercentage;
        }

        internal void OnPackageInstallationError(Exception exception)
        {
            CurrentInstallationOverviewProgress = 0;
            CurrentInstallationProgress = 0;
            // Only resets the bars and logs a line; this method shows no dialog itself.
            logger.LogInformation("Showing installation error message box");
        }

        private async Task CancelInstallation(string reason)
        {
            await Application.Current.Dispatcher.InvokeAsync(() => dialogService.ShowMessage(LocalizableString.MakeFormat("Installation_0_cancelled", reason), Properties.Resources.Information, image: MessageBoxImage.Information));
            // The process exits with the cancellation code once the message call has returned.
            Environment.Exit((int)ValreFen.Installation.ErrorCodes.CANCELED);
        }

        private async Task<bool> DoWholeInstallation(PackageInfo[] packages)
        {
            try
            {
                var downloadTask = installationTaskProvider.Current;
                // LaunchDownload replaces Current with a download task on the UI thread; the
                // installation task set next replaces it again.
                await Application.Current.Dispatcher.InvokeAsync(() => LaunchDownload(packages, downloadTask));

                var task = new ObservableTask(LocalizableString.MakeFormat("Installation_task_1_0", packages.Select(package => package.Id.MetadataKey.ToProductKind().ToElreviaShort())), LocalizableString.Make("Installation"));
                installationTaskProvider.Current = task;

                return await InstallPackages(packages);
            }
            catch (OperationCanceledException ex)
            {
                logger.LogInformation(ex, "Installation cancelled");

                // If cancellation came during the package manager self-update, the update is
                // rolled back. A failing rollback is only logged, and the process then exits with
                // the cancellation code either way.
                if (IsPackageManagerUpdating)
                {
                    try
                    {
                        packageManagerSelfUpdater.RevertPackageManagerUpdate();
                    }
                    catch (Exception ex2)
                    {
                        logger.LogError(ex2, "Failed");
                    }
                }

                Environment.Exit((int)ValreFen.Installation.ErrorCodes.CANCELED);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported as false, which the completed page
                // shows as a failed installation.
                logger.LogError(ex, "Installation failed");
                return false;
            }
        }

        private void LaunchDownload(PackageInfo[] packages, ObservableTask downloadTask)
        {
            installationTaskProvider.Current = new ObservableTask(LocalizableString.MakeFormat("Download_task_1_0", packages.Select(package => package.Id.MetadataKey.ToProductKind().ToElreviaShort())), LocalizableString.Make("Download"));
        }

        private async Task<bool> InstallPackages(PackageInfo[] packages)
        {
            // The manager package is found by a case-insensitive match on its metadata key. The
            // flag is set on the UI thread before the self-update and cleared after it, so
            // bindings see the self-update state only while it runs.
            if (packages.FirstOrDefault(package => package.Id.MetadataKey.Equals(settingsProvider.ManagerPackageKey, StringComparison.OrdinalIgnoreCase)) is { } info)
            {
                Application.Current.Dispatcher.Invoke(() => IsPackageManagerUpdating = true);
                await InstallPackageManagerSelfUpdate();
                Application.Current.Dispatcher.Invoke(() => IsPackageManagerUpdating = false);

                // The manager package is removed before the rest are installed; for example,
                // [manager, A, B] leaves [A, B].
                packages = packages.Where(package => package.Id.MetadataKey != info.Id.MetadataKey).ToArray();
            }
            
            return await InstallPackageManager(packages);
        }

        private async Task<bool> InstallPackageManagerSelfUpdate()
        {
            logger.LogInformation("Interrupting installation for package manager self-update");

            // When no update is needed, this counts as success without calling the updater.
            if (packageManagerSelfUpdater.UpdateNeeded is PackageManagerUpdateResult.NotNeeded)
            {
                logger.LogInformation("No package manager self-update needed");
                return true;
            }

            try
            {
                await Task.Run(() => packageManagerSelfUpdater.TryPackageManagerUpdate());
                // Succeeds unless the updater reports Updated; in that case the result is whatever
                // TryRestart returns.
                return packageManagerSelfUpdater.UpdateResult is not PackageManagerUpdateResult.Updated || TryRestart();
            }
            catch (OperationCanceledException)
            {
                // A cancelled update is reverted here and the exception is rethrown, so
                // DoWholeInstallation's cancellation handler still exits the process.
                packageManagerSelfUpdater.RevertPackageManagerUpdate();
                throw;
            }
        }

        private async Task<bool> InstallPackageManager(PackageInfo[] info)
        {
            using (logger.BeginScope("Starting Installation with {count} packages", info.Length))
            {
                try
                {
                    // Only InstallationResult.Success counts as true; every other result is
                    // reported as a failure.
                    var result = await Task.Run(() => packageManagerService.Install(info)) == InstallationResult.Success;

                    // The current task is replaced by a ready task after installation, whatever
                    // the result.
                    installationTaskProvider.Current = new ObservableTask("Component manager update completed", LocalizableString.Make("Ready"));
                    logger.LogInformation("Component manager update result {result}", result);
                    return result;
                }
                catch (OperationCanceledException)
                {
                    logger.LogInformation("Package installation cancelled");
                    throw;
                }
            }
        }
    }
}
