/*
 * Defines the open-project verb. Its handler reads the required project file option and the
 * console, awaits OpenProjectAsync and makes its integer the process exit code. The helpers offer
 * only compatible installations to pick from and start the picked one with the project path as its
 * argument.
 */
using System.CommandLine;
using System.IO;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Commands
{
    internal partial class OpenProjectCommand
    {
        public OpenProjectCommand() : base(CommandNames.OpenProject, "Opens a project with an installation the user selects.")
        {
            // Being required, a missing option makes the parser report an error before the handler
            // runs, so the handler's null-forgiving read holds.
            var project = new Option<FileInfo>(OptionNames.Project, "The project file.") { IsRequired = true };
            AddOption(project);
            this.SetHandler(async context => context.ExitCode = await OpenProjectAsync(context.ParseResult.GetValueForOption(project)!, context.Console));
        }

        /// <summary>Starts the selected installation with the project; false when it is not usable or has not started.</summary>
        private static async Task<bool> CheckForProjectIntegrityAsync(Installation selectedItem, string projectFile)
        {
            if (!selectedItem.IsCompatible || !File.Exists(projectFile))
                return false;
            // Quoting keeps a path with spaces as one argument: C:\My Projects\a.prj is passed as
            // "C:\My Projects\a.prj".
            return await selectedItem.StartInstallation($"\"{projectFile}\"");
        }

        /// <summary>The installations to choose from: the usable ones of the known folders.</summary>
        private Task<SelectInstallationViewValues> CheckLastUsedInstallationIntegrityAsync()
            => ListUsableInstallationsAsync(Properties.Resources.OpenProjectManagedInstallationnstallationPageSelectInstallation);

        internal static Task<SelectInstallationViewValues> ListUsableInstallationsAsync(string explanation)
        {
            var installations = App.Services.GetRequiredService<IInstallationTarget>().GetInstallations().Where(i => i.IsCompatible).ToList();
            // An empty list still gives a result, carrying an error text instead of null.
            return Task.FromResult(new SelectInstallationViewValues(explanation, installations, installations.Count == 0 ? "No usable installation was found." : null, false));
        }
    }
}
