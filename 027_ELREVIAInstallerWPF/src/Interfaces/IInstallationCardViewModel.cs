using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// Per-installation card; each command takes the installation as its parameter, and a null
    /// installation has to be handled by the command itself.
    /// </summary>
    public interface IInstallationCardViewModel
    {
        /// <summary>
        /// Gets the command to start the ELREVIA installation as its own process.
        /// </summary>
        IAsyncCommand<Installation?> StartCommand { get; }

        /// <summary>
        /// Gets the command to make changes to and modify the installation through setup again.
        /// </summary>
        IAsyncCommand<Installation?> ChangeCommand { get; }

        /// <summary>
        /// Gets the command to entirely remove trace of the installation.
        /// </summary>
        /// <remarks>
        /// Calls the vendor's uninstaller.
        /// </remarks>
        IAsyncCommand<Installation?> UninstallCommand { get; }

        /// <summary>
        /// Gets the command to install the setup update.
        /// </summary>
        IAsyncCommand<Deployment.Repository.ArtifactId<SetupKey, SetupVersion>?> InstallUpdateCommand { get; }

        /// <summary>
        /// Gets the command to start a ELREVIA project (.project file) with the correct installation.
        /// </summary>
        /// <remarks>Parameter may be <c>null</c> to default to a file selection dialog.</remarks>
        IAsyncCommand<OpenCommandParameter> OpenCommand { get; }

        /// <summary>
        /// Gets the installation to be displayed.
        /// </summary>
        Installation? Installation { get; }

        /// <summary>
        /// Gets the installation as the settings page lists it.
        /// </summary>
        IInstallationInfo Model { get; }

        /// <summary>
        /// Gets the folder of the installation, by which its card is shown.
        /// </summary>
        string? InstallationPath { get; }

        /// <summary>
        /// Gets or sets whether the card offers its installation's actions (while it is in the list).
        /// </summary>
        bool InstallAction { get; set; }

        /// <summary>
        /// Gets whether the card's checks (setup update) are done.
        /// </summary>
        bool IsCheckDone { get; }

        /// <summary>
        /// Gets the setup update.
        /// </summary>
        Deployment.Repository.ArtifactId<SetupKey, SetupVersion>? SetupUpdate { get; }

        /// <summary>
        /// Gets or sets the task containing the current process of the installation.
        /// </summary>
        /// <remarks>
        /// A non-<c>null</c> value will cause the UI to block further interaction until its completion/cancellation.
        /// </remarks>
        ObservableTask? RunningTask { get; set; }

        /// <summary>
        /// Gets the number of available package updates.
        /// </summary>
        int? PackageUpdateCount { get; }
    }
}
