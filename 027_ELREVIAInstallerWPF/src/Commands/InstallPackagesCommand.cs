/*
 * Installs add-ons named by --packages into an installation that --location can choose. The
 * handler passes the parsed options to InstallPackagesCommandActionAsync. That method may switch
 * App.Current.SharedInstallation to the installation in that folder and then, on the UI thread,
 * calls InstallPackagesAsync on it. The bool result decides between exit code 0 and
 * App.Current.PerformPotentialRestart.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Commands
{
    internal sealed class InstallPackagesCommand : GUICommand
    {
        public InstallPackagesCommand() : base(CommandNames.InstallPackages, "Installs add-ons (\"ID\" or \"ID/VERSION\", separated by commas) into the installation.")
        {
            var packageFile = new Option<FileInfo?>(OptionNames.PackagesFile, "A package file.");
            var packages = new Option<string?>(OptionNames.Packages, "The add-ons to install.");
            var packageFilePath = new Option<FileInfo>(OptionNames.PackageFilePath, "The package file's path.");
            var channel = new Option<string?>(OptionNames.Channel, "The channel.");
            var location = new Option<DirectoryInfo?>(OptionNames.Location, "The installation's folder.");
            var startArgs = new Option<string?>(OptionNames.StartArgs, "The installation's start arguments.");
            foreach (var option in new Option[] { packageFile, packages, packageFilePath, channel, location, startArgs })
                AddOption(option);
            this.SetHandler(async context => context.ExitCode = await InstallPackagesCommandActionAsync(context.ParseResult.GetValueForOption(packageFile), context.ParseResult.GetValueForOption(packages),
                context.ParseResult.GetValueForOption(packageFilePath)!, context.Console, context.ParseResult.GetValueForOption(channel), context.ParseResult.GetValueForOption(location), context.ParseResult.GetValueForOption(startArgs)));
        }

        /// <summary>
        /// The folder is compared after Path.TrimEndingDirectorySeparator, so "C:\Apps\X\" matches
        /// a stored "C:\Apps\X"; with no --location or no match, the shared installation stays as
        /// it was.
        /// </summary>
        [SupportedOSPlatform("windows7.0")]
        private async Task<int> InstallPackagesCommandActionAsync(FileInfo? packageFile, string? packages, FileInfo packageFilePath, IConsole console, string? channel, DirectoryInfo? location, string? startArgs)
        {
            // The installation in the given folder becomes the one this copy works on.
            if (App.Services.GetRequiredService<IInstallationTarget>().GetInstallations().FirstOrDefault(i => location is not null && i.Id.Location == Path.TrimEndingDirectorySeparator(location.FullName)) is { } target)
                App.Current.SharedInstallation = target;
            // Runs on the UI thread because it reads the main window and the add-on manager.
            var installationTask = App.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (App.Current.MainWindow is MainWindow mainWindow)
                {
                    var installationDetailViewModel = (InstallationDetailViewModel)App.Services.GetRequiredService<IInstallationDetailViewModel>();

                    // Directory.Exists returns false for null, so a detail view with no
                    // installation counts as missing; only when neither folder exists is the
                    // dialog closed and DeleteAsync awaited.
                    if (!Directory.Exists(installationDetailViewModel.Installation?.Id.Location) && !Directory.Exists(location?.FullName))
                    {
                        mainWindow.MaterialDialog.IsOpen = false;
                        await installationDetailViewModel.DeleteAsync();
                    }
                }
                // With no shared installation the result is false, which leads to the restart path
                // below.
                return App.Current.SharedInstallation?.InstallPackagesAsync(packages).AwaitEx() ?? false;
            });

            // InvokeAsync with an async lambda yields a Task<Task<bool>>, and Unwrap waits for the
            // inner task to get the bool.
            var delegated = await installationTask.Task.Unwrap();

            return delegated
                ? 0 // task was delegated
                : App.Current.PerformPotentialRestart();
        }
    }
}
