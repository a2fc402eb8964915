using Microsoft.Extensions.DependencyInjection;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Commands
{
    internal sealed class ViewInstallationCommand : GUICommand
    {
        private async Task<int> ViewInstallationAsync(DirectoryInfo location, string perspective, IConsole console)
        {
            var delegated = false;
            // Paths must match exactly as full-path strings, so a difference in case or a trailing
            // separator means no match.
            var installation = Installations.Instance.FirstOrDefault(i => i.Path != null && i.Path.FullName == location.FullName);
            if (installation != null)
            {
                // The installation stored under this key is what lets the behavior switch to it.
                App.Current.InstallationManager[WPF.UI.Utils.InstallPackageBehavior.OpenInstallationKey] = installation; // to enable the behavior to switch to this installation.
                // The perspective is lower-cased, so callers can pass it in any case.
                App.Current.MainWindow.View.PreselectInstallationPerspective(perspective.ToLower());
                App.Instance.MarkRunningInstance(true);
                delegated = true;
            }

            // When no installation matches, a restart may be performed in place of the view.
            return delegated
                 ? 0 // delegated task
                 : App.Current.PerformPotentialRestart();
        }
    }
}
