/*
 * Shows the detail page of an existing installation, found by its folder, on the perspective given
 * by --perspective. If no installation matches, nothing is shown and the exit code comes from
 * App.Current.PerformPotentialRestart; otherwise it is 0.
 */
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Commands
{
    internal sealed class ViewInstallationCommand : GUICommand
    {
        public ViewInstallationCommand() : base(CommandNames.ViewInstallation, "Shows the installation in the given folder.")
        {
            var location = new Option<DirectoryInfo>(OptionNames.Location, "The installation's folder.") { IsRequired = true };
            // Defaults to the installed perspective when the option is absent.
            var perspective = new Option<string>(OptionNames.Perspective, () => Services.Navigation.Perspectives.Installed, "installed, browse or updates.");
            AddOption(location);
            AddOption(perspective);
            this.SetHandler(async context => context.ExitCode = await ViewInstallationAsync(context.ParseResult.GetValueForOption(location)!, context.ParseResult.GetValueForOption(perspective)!, context.Console));
        }

        private async Task<int> ViewInstallationAsync(DirectoryInfo location, string perspective, IConsole console)
        {
            var delegated = false;
            // Compared as an exact string with DirectoryInfo.FullName, so a trailing separator in
            // the argument has to match the stored location.
            var installation = App.Services.GetRequiredService<IInstallationTarget>().GetInstallations().FirstOrDefault(i => i.Id.Location == location.FullName);
            if (installation != null)
            {
                // From now on this copy works on that installation.
                App.Current.SharedInstallation = installation;
                // Lower-cased, so "Browse" and "browse" give the same parameter.
                App.Services.GetRequiredService<INavigator>().NavigateTo(Services.Navigation.InstallationDetail, perspective.ToLower());
                App.Instance.MarkRunningInstance(true);
                delegated = true;
            }

            return delegated
                 ? 0 // delegated task
                 : App.Current.PerformPotentialRestart();
        }
    }
}
