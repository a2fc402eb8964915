/*
 * Drives the program's start and exit. On startup it checks whether this process is the first
 * instance, builds the service host and runs a self-update step. A later instance then sends its
 * arguments as a LaunchMessage and quits. The first instance instead runs the command-line verb,
 * checks for updates and shows the main window. Both paths and OnExit read the static
 * AppServices.ServiceProvider, so AppServices.StartAsync must run first. Exit writes the logs,
 * stops the host and releases the single-instance guard.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Reflection;
using System.Windows;

using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;
using ELREVIA.Installer.WPF.Views;

using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ELREVIA.Installer.Update;

namespace ELREVIA.Installer.WPF
{
    [ExcludeFromCodeCoverage]
    public partial class App : Application
    {
        /// <summary>
        /// Created in OnStartup from the assembly name and null before that; OnExit releases it
        /// only when a host was built.
        /// </summary>
        internal static Utils.SingleInstance? SingleInstance { get; private set; }

        [ExcludeFromCodeCoverage]
        protected override async void OnStartup(StartupEventArgs e)
        {
            SingleInstance = new Utils.SingleInstance(Assembly.GetExecutingAssembly().GetName().Name);
            bool isFirst = SingleInstance.IsFirstInstance;

            // A later instance with no arguments has nothing to pass on, so it quits before any
            // services are built; one with arguments goes on so it can forward them.
            if (!isFirst && e.Args.Length == 0)
            {
                Shutdown();
                return;
            }

            AppCustomizer customizer = new();
            customizer.ApplyCustomization();
            
            AppServices services = new();
            // StartAsync is not awaited. It builds the host and assigns
            // AppServices.ServiceProvider synchronously before returning, so the next line can
            // read it while the host finishes starting.
            _ = services.StartAsync();

            var sp = AppServices.ServiceProvider;

            IUpdater updater = sp.GetRequiredService<IUpdater>();
            IMessenger messenger = sp.GetRequiredService<IMessenger>();
            IShellService shellService = sp.GetRequiredService<IShellService>();
            // The main view model receives the update messages sent below, before the window that shows it is made.
            _ = sp.GetRequiredService<MainViewModel>();

            // This runs for first and later instances alike, before either of the paths below.
            await RunSelfUpdate(
                updater,
                messenger,
                shellService,
                sp.GetServices<IInstallationProvider>()
            );

            if (!isFirst)
            {
                // The arguments become the runtimes of the LaunchMessage. The log directory comes
                // from AppOptions.LogDirectory, which Path.GetFullPath resolves against the
                // current working directory when it is relative.
                string[] runtimes = e.Args.ToArray();
                
                AppOptions options = sp.GetRequiredService<IOptions<AppOptions>>().Value;
                string logDir = CreateLogDirectory(Path.GetFullPath(options.LogDirectory!));

                LaunchMessage message = new(runtimes, logDir);
                messenger.Send(message);
                Shutdown();
                return;
            }

            CliRunner runner = sp.GetRequiredService<CliRunner>();
            // The runner's result is discarded, so startup goes on to the update check and the
            // main window whatever the verb did.
            _ = await runner.OnStartup(e.Args);

            await UpdateCheck(updater, messenger);

            INavigator navigator = sp.GetRequiredService<INavigator>();

            // Resolving INavigator is what creates the MainWindow (see the AppServices
            // registration), so the window exists only from here on.
            MainWindow = navigator.Window;
            MainWindow.Show();
            // Without a verb the program opens on the installations list.
            if (e.Args.Length == 0)
                navigator.NavigateTo(Navigation.Installations);
        }
        
        /// <summary>
        /// Does the self-update only when the "Update Check" logger has Debug enabled and a
        /// ProcessInstallationProvider is registered; the provider is used for nothing beyond that
        /// check. It runs every update handler, asks for the newest version, navigates to the
        /// install-progress view with an observable task and announces the update. It then
        /// downloads into an archive beside the log file, feeding progress into the task. Without a
        /// log file path or its directory, the method returns after the messages are sent. On
        /// failure it disposes the task and rethrows.
        /// </summary>
        internal static async Task RunSelfUpdate(
            IUpdater updater, 
            IMessenger messenger, 
            IShellService shell,
            IEnumerable<IInstallationProvider> installationProviders)
        {
            ILogger updateLogger = AppServices.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("Update Check");
                    
            if(!updateLogger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            IInstallationProvider? provider = installationProviders.Where(p => p is ProcessInstallationProvider).FirstOrDefault();

            if(provider == null)
            {
                return;
            }

            // The entries are pairs and only the handler part is used; each handler's Update is
            // called in turn.
            foreach(var (_, h) in updater.UpdateHandlers)
            {
                h.Update();
            }
            
            (Version version, _) = await updater.GetLatestVersionAsync(Assembly.GetExecutingAssembly());

            var updateTask = ObservableTask.CreateTask(Locale.UpdatingApplication(version));
            messenger.Send(new NavigateMessage(typeof(InstallSoftwareProcessViewModel), updateTask));
            messenger.Send(UpdateApplicationMessage.CreateNew(version));

            string? logFilePath = updateLogger.GetFileLogger()?.FilePath;

            if(logFilePath == null)
            {
                return;
            }

            try
            {
                string? destDir = shell.GetDirectoryName(logFilePath);

                if(destDir == null || !Directory.Exists(destDir))
                {
                    return;
                }

                // The file name holds both versions, for example ValreFen1.2-1.3.zip when
                // updating from 1.2 to 1.3.
                string archivePath = Path.Combine(
                    destDir, 
                    $"ValreFen{updater.InstalledVersion.ToShortString()}-{version.ToShortString()}.zip"
                );

                _ = await updater.UpdateAsync(prc =>
                {
                    updateTask.ReportProgress(prc.ToInt32());
                }, archivePath);

                updateTask.EndStage();
            }
            catch(Exception)
            {
                updateTask.Dispose();
                throw;
            }
        }

        [ExcludeFromCodeCoverage]
        protected override void OnExit(ExitEventArgs e)
        {
            IFileSystem fileSystem = AppServices.ServiceProvider.GetRequiredService<IFileSystem>();

            ILoggerFactory loggerFactory = AppServices.ServiceProvider.GetRequiredService<ILoggerFactory>();
            // OnExit is synchronous, so it blocks on async work. Task.Run keeps that work's
            // continuations off the blocked UI thread. Logs are written before the host stops,
            // while the logger factory still exists.
            Task.Run(() => loggerFactory.WriteToFile(fileSystem)).GetAwaiter().GetResult();

            if(AppServices.AppHost is IHost host)
            {
                // The host gets two seconds to stop, and only then is the provider disposed.
                Task.Run(() => host.StopAsync(TimeSpan.FromSeconds(2))).GetAwaiter().GetResult();
                if (AppServices.ServiceProvider is IDisposable disposable)
                {
                    disposable.Dispose();
                }
                SingleInstance?.Dispose();
            }
            base.OnExit(e);
        }
    }
}
