using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Commands
{
    internal sealed class InstallPackagesCommand : GUICommand
    {
        [SupportedOSPlatform("windows7.0")]
        private async Task<int> InstallPackagesCommandActionAsync(FileInfo? packageFile, string? packages, FileInfo packageFilePath, IConsole console, string? channel, DirectoryInfo? location, string? startArgs)
        {
            // Runs on the UI thread because it reads the main window and its view model.
            var installationTask = App.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (App.Current.MainWindow is MainWindow mainWindow)
                {
                    var installationDetailViewModel = (InstallationDetailViewModel)mainWindow.DataContext;

                    // If neither the installation nor the given location exists on disk, closes
                    // the dialog and removes the stale entry before installing.
                    if (!installationDetailViewModel.Installation.Exists && !Directory.Exists(location?.FullName))
                    {
                        mainWindow.MaterialDialog.IsOpen = false;
                        await installationDetailViewModel.DeleteAsync();
                    }
                }
                // Blocks the UI thread until the install completes, then returns whether the work
                // was delegated.
                return App.Current.SharedInstallation.InstallPackagesAsync(packages).AwaitEx();
            });

            // Unwrap waits for the inner async task as well, not only for the dispatcher
            // operation.
            var delegated = await installationTask.Task.Unwrap();

            return delegated
                ? 0 // task was delegated
                : App.Current.PerformPotentialRestart();
        }
    }
}
