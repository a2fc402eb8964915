using System.Diagnostics;
using System.Windows;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class InstallationProgressViewModel
    {
        /// <summary>Starts the installer again with the same arguments (after its self-update) and ends this one.</summary>
        private bool TryRestart()
        {
            if (Environment.ProcessPath is not { } program) return false;
            using var process = Process.Start(new ProcessStartInfo(program, Environment.GetCommandLineArgs().Skip(1)) { UseShellExecute = false });
            if (process is null) return false;
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
            return true;
        }
    }
}
