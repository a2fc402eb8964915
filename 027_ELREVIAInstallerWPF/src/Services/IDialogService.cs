using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Abstracts the dialogs so that view models can be tested without a UI.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Displays a text string to the user.
        /// </summary>
        /// <param name="message">The text to display</param>
        /// <param name="title">The dialog title for identification</param>
        /// <param name="isCancellable">Displays a cancel option</param>
        /// <param name="isYesNo">Displays a yes/no option, <paramref name="isCancellable"/> ignored</param>
        /// <param name="image">The image to display with this message</param>
        /// <returns></returns>
        bool? ShowMessage(string message, string title, bool isCancellable = false, bool isYesNo = false, MessageBoxImage image = default);

        /// <summary>
        /// Displays a folder selection dialog to the user
        /// </summary>
        /// <param name="directory">The selected directory, may be <c>null</c></param>
        /// <returns>Dialog result</returns>
        bool SelectDirectory(out DirectoryInfo? directory);
        
        /// <summary>
        /// Displays a file selection dialog to the user
        /// </summary>
        /// <param name="file">The selected file, may be <c>null</c></param>
        /// <param name="filter">An extension filter</param>
        /// <returns>Dialog result</returns>
        bool SelectFile(out FileInfo? file, string filter);

        /// <summary>
        /// Displays a save file dialog to the user
        /// </summary>
        /// <param name="file">The destination to save the file into, may be <c>null</c></param>
        /// <param name="filter">An extension filter</param>
        /// <returns>Dialog result</returns>
        bool SaveFile(out FileInfo? file, string filter);

        /// <summary>
        /// Returns the selected key, or null if the user cancels.
        /// </summary>
        Task<string?> GetChoiceAsync(IEnumerable<KeyValuePair<string, string>> choices, string title, string infoText);

        /// <summary>
        /// Completes with false when the plan is declined; the warning texts appear only if given.
        /// </summary>
        Task<bool> ConfirmInstallerPlanAsync(InstallerPlan plan, string? infoHeader = null, string? warningHeader = null, string? warningText = null, string? warningConfirmationText = null);

        /// <summary>
        /// The dialogs shown modally over the active window: this service.
        /// </summary>
        IDialogService ModalDefault => this;

        /// <summary>
        /// Shows an error message.
        /// </summary>
        void ShowError(string message, string title) => ShowMessage(message, title, image: MessageBoxImage.Error);

        /// <summary>
        /// A file selection dialog for the caller to set up and show.
        /// </summary>
        Microsoft.Win32.OpenFileDialog CreateOpenFileDialog() => new();
    }
}
