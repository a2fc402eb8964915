using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// Lists the installation cards; items may still be arriving until IsCompleted is true.
    /// </summary>
    public interface IInstallationsViewModel : IActivatable
    {
        /// <summary>
        /// Gets an observable collection of all currently registered installations.
        /// </summary>
        IViewModelCollection<IInstallationCardViewModel> Installations { get; }
    }
}
