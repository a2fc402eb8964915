using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// Footer state and commands that are shared across the pages.
    /// </summary>
    public interface IFooterViewModel
    {
        /// <summary>
        /// Gets the command which brings up the information dialog.
        /// </summary>
        ICommand AboutCommand { get; }

        /// <summary>
        /// Gets the visible copyright string.
        /// </summary>
        string Copyright { get; }

        /// <summary>
        /// Gets a task tracking global activites.
        /// </summary>
        /// <remarks>
        /// Required for global processes like installer update or updating packages.
        /// </remarks>
        ObservableTask BackgroundTask { get; }

        /// <summary>
        /// Gets the command which restarts this instance with elevated permissions.
        /// </summary>
        ICommand RestartCommand { get; }

        /// <summary>
        /// Gets a value indicating wether this instance has been elevated.
        /// </summary>
        bool IsElevated { get; }
    }
}
