/*
 * Relaunches the running executable with elevated rights through the shell, and shuts this
 * instance down only once that launch went through.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public partial class FooterViewModel
    {
        private readonly IRegistryService _registryService = Ioc.Default.GetRequiredService<IRegistryService>();
        private static AssemblyName ProgramAssemblyName { get; } = typeof(FooterViewModel).Assembly.GetName();

        /// <summary>Starts this program again with elevated rights ("runas") and ends this instance; nothing happens if the user refuses.</summary>
        private void Restart()
        {
            try
            {
                // The "runas" verb works only through the shell, hence UseShellExecute; the new
                // process is not waited on, and its handle is just disposed.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" })?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // A refused elevation prompt throws Win32Exception; returning here keeps this
                // instance running.
                return;
            }
            Application.Current.Shutdown();
        }
    }
}
