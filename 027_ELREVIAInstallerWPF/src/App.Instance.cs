using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Update;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Hosting;

namespace ELREVIA.Installer.WPF
{
    public partial class App
    {
        private bool _isRunningInstanceMarked;

        internal static new App Current => (App)Application.Current;

        /// <summary>The running program: the verbs mark it and hand its id to other copies.</summary>
        internal static App Instance => Current;

        internal IHost Host => AppServices.AppHost!;

        /// <summary>The installation the current command works on (the one the user selected).</summary>
        internal Installation? SharedInstallation { get; set; }

        /// <summary>The program's name, the title of its messages.</summary>
        internal string Name { get; } = Assembly.GetExecutingAssembly().GetName().Name!;

        /// <summary>Whether closing the main window ends the program.</summary>
        internal bool ShutdownModeOnMainWindowClose
        {
            get => ShutdownMode == ShutdownMode.OnMainWindowClose;
            set => ShutdownMode = value ? ShutdownMode.OnMainWindowClose : ShutdownMode.OnLastWindowClose;
        }

        /// <summary>Marks this copy as the one that carries out the command line (<paramref name="delegated"/>: it has taken a request over).</summary>
        internal void MarkRunningInstance(bool delegated) => _isRunningInstanceMarked = delegated;

        /// <summary>Marks this copy as the running one; true when another copy already runs, so this one is to exit.</summary>
        internal Task<bool?> MarkRunningInstanceAsync()
        {
            MarkRunningInstance(true);
            return Task.FromResult<bool?>(SingleInstance is { IsFirstInstance: false });
        }

        /// <summary>The id other copies are told (lParam of WM_INSTALLER_SHOW): this process's id.</summary>
        internal nint AcquireRunningInstanceId() => Environment.ProcessId;

        /// <summary>For a command that did not hand its work over: a copy that is not the marked running instance and lacks the
        /// administration rights the customization requires starts again elevated and ends (1); otherwise the program goes on (0).</summary>
        internal int PerformPotentialRestart()
        {
            if (_isRunningInstanceMarked || !Customization.IsAdministrationRequired || Environment.IsPrivilegedProcess)
                return 0;
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Environment.GetCommandLineArgs().Skip(1)) { UseShellExecute = true, Verb = "runas" })?.Dispose();
            Shutdown(1);
            return 1;
        }

        /// <summary>A new folder for the logs of this launch inside <paramref name="logDirectory"/>.</summary>
        private static string CreateLogDirectory(string logDirectory)
            => Directory.CreateDirectory(Path.Combine(logDirectory, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Environment.ProcessId)).FullName;

        /// <summary>Asks the updater for a newer version of the program and announces it.</summary>
        private static async Task UpdateCheck(IUpdater updater, IMessenger messenger)
        {
            (Version version, _) = await updater.GetLatestVersionAsync(Assembly.GetExecutingAssembly());
            if (version > updater.InstalledVersion)
                messenger.Send(UpdateApplicationMessage.CreateNew(version));
        }
    }
}
