using System.ComponentModel;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// Validation errors are surfaced through IDataErrorInfo, so InstallCommand should respect
    /// them.
    /// </summary>
    public interface INewInstallationViewModel : IActivatable, IDataErrorInfo
    {
        /// <summary>
        /// Gets the process list for an installation.
        /// </summary>
        ObservableTask CurrentTask { get; }

        /// <summary>
        /// Progress of CurrentTask in a bindable form.
        /// </summary>
        TaskProgress CurrentTaskProgress { get; }

        /// <summary>
        /// Gets an observable collection of available platforms in the installer artifacts. For now only one entry is expected.
        /// </summary>
        IViewModelCollection<Architecture> Platforms { get; }

        /// <summary>
        /// Gets an observable collection of setup editions.
        /// </summary>
        IViewModelCollection<IProductKey> Setups { get; }

        /// <summary>
        /// Gets an observable collection of setup versions.
        /// </summary>
        IViewModelCollection<IProductId> Versions { get; }

        /// <summary>
        /// Gets an observable collection of installations (including their hidden counterparts) that may be shared with the wizard.
        /// </summary>
        IViewModelCollection<Installation> Installations { get; }

        /// <summary>
        /// Gets a installation linked with this wizard instance for resolving dependencies - refreshes installations also.
        /// </summary>
        /// <seealso cref="Installations"/>
        Installation SharedInstallation { get; }

        /// <summary>
        /// The name for the new installation.
        /// </summary>
        string? InstallationName { get; set; }

        /// <summary>
        /// Gets or the file for an addon configuration.
        /// </summary>
        string? AddOnConfigurationFile { get; set; }

        /// <summary>
        /// Gets the command to start the installation process.
        /// </summary>
        AsyncCommand InstallCommand { get; }

        ///<summary>
        /// Gets the command to select an addon configuration with a dialog.
        /// </summary>
        RelayCommand SelectAddOnConfigurationCommand { get; }

        /// <summary>
        /// Gets the command to remove an addon configuration.
        /// </summary>
        RelayCommand ClearAddOnConfigurationCommand { get; }
    }
}
