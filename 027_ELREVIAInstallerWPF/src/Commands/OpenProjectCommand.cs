/*
 * Opens a project file in an installation that the user picks. OpenProjectAsync first marks this
 * copy as the running instance and stops with 1 if that call returns true. It then shows the
 * select-installation dialog with the parameter from CreateDialogActions. The exit code is 0 when
 * the dialog returns true, else the value of App.Current.PerformPotentialRestart.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Commands
{
    internal partial class OpenProjectCommand : GUICommand
    {
        public async Task<int> OpenProjectAsync(FileInfo project, IConsole console)
        {
            App.Instance.ShutdownModeOnMainWindowClose = true;
            var exit = await App.Current.MarkRunningInstanceAsync() ?? false;

            if (exit)
            {
                // exit if marked running instance
                return 1;
            }

            if(string.IsNullOrEmpty(project.FullName))
            {
                // Fail with no reason shows no message and writes nothing, and returns 1.
                return Fail();
            }

            var createDialogFunctions = CreateDialogActions(project.FullName);

            // navigate to select installation window and let the user choose the installation to start the project
            var navigator = App.Current.Host.Services.GetRequiredService<INavigator>();
            var title = Properties.Resources.OpenProjectManagedInstallationnstallationPageSelectInstallation;
            var delegated = await navigator.ShowDialogAsync(Navigation.SelectInstallation, title, createDialogFunctions) ?? false;

            return delegated
                ? 0 // task was delegated
                : App.Current.PerformPotentialRestart();
        }

        /// <summary>
        /// Each selected installation is checked against the project file, and the list comes from
        /// CheckLastUsedInstallationIntegrityAsync; the file and "open" are passed along as well.
        /// </summary>
        public SelectInstallationViewModelParameter CreateDialogActions(string projectFile)
        {
            return new(
                async selectedItem => await CheckForProjectIntegrityAsync(selectedItem, projectFile),
                () => CheckLastUsedInstallationIntegrityAsync(),
                projectFile, "open");
        }
    }
}
