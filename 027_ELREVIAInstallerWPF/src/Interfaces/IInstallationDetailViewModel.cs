using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// Detail page state for the selected installation; the add-on collections relate only to that
    /// installation.
    /// </summary>
    public interface IInstallationDetailViewModel : IActivatable
    {
        /// <summary>
        /// Gets an observable collection of all currently registered ELREVIA setup channels.
        /// </summary>
        IViewModelCollection<ISetupRepository> SetupChannels { get; }

        /// <summary>
        /// Gets an observable collection of all currently registered addon package channels.
        /// </summary>
        IViewModelCollection<IPackageRepository> AddOnChannels { get; }

        /// <summary>
        /// Gets an observable collection of all addons for the selected installation.
        /// </summary>
        AddOnCollection InstalledAddOns { get; }

        /// <summary>
        /// Gets an observable collection of all available addons for the selected installation.
        /// </summary>
        AddOnCollection AvailableAddOns { get; }

        /// <summary>
        /// Gets an observable collection of all addons that have been updated for the selected installation.
        /// </summary>
        AddOnCollection AvailableUpdates { get; }

        /// <summary>
        /// Gets the selected installation.
        /// </summary>
        Installation? Installation { get; }

        /// <summary>
        /// Gets the installed version of the installer.
        /// </summary>
        /// <remarks>Displayed at the settings page.</remarks>
        SemanticVersion InstallerVersion { get; }

        /// <summary>
        /// The search input.
        /// </summary>
        string SearchText { get; set; }

        /// <summary>
        /// Gets the command that refreshes ELREVIA setup channels.
        /// </summary>
        /// <remarks>
        /// No callback.
        /// </remarks>
        ICommand BrowseCommand { get; }

        /// <summary>
        /// Gets the command to install packages from file and bypasss a closure resolution error.
        /// </summary>
        /// <remarks>
        /// Callback: <see cref="InstallFileCommandCallback"/>
        /// </remarks>
        ICommand InstallAddOnFromFileCommand { get; }

        /// <summary>
        /// Gets the command to export the addon configuration of the selected installation.
        /// </summary>
        /// <remarks>
        /// No callback. Displays a dialog prompting for a destination path.
        /// </remarks>
        ICommand ExportAddOnConfigurationCommand { get; }

        /// <summary>
        /// Gets the command to import an addon configuration and resolve the changes.
        /// </summary>
        /// <remarks>
        /// No callback. Displays a dialog containing the files to be imported and prompting for a path to the addon configuration to load.
        /// </remarks>
        ICommand ImportAddOnConfigurationCommand { get; }

        /// <summary>
        /// Gets the command to search for addons.
        /// </summary>
        /// <remarks>
        /// Callback: <see cref="StartSearchCommandCallback"/>
        /// </remarks>
        ICommand SearchCommand { get; }

        /// <summary>
        /// Gets the command to load all updates from the addon channels.
        /// </summary>
        /// <remarks>
        /// Callback: <see cref="LoadUpdatesCommandCallback"/>
        /// </remarks>
        ICommand CheckForUpdatesCommand { get; }

        /// <summary>
        /// Installs the given packages.
        /// </summary>
        /// <param name="packages"></param>
        Task InstallPackagesAsync(IList<PackageInfo> packages);

        /// <summary>
        /// Update the installed addon list.
        /// </summary>
        void UpdateInstalledAddOns();
    }
}
