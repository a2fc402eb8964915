using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Hosted, so its start and stop follow the application host lifetime.
    /// </summary>
    public interface INavigator : IHostedService
    {
        string? CurrentPageKey { get; }

        /// <summary>
        /// Pages must be configured before NavigateTo uses their key.
        /// </summary>
        void Configure(string key, Type elementType);

        /// <summary>
        /// Navigates back to entry in the current perspective's history stack.
        /// </summary>
        /// <exception cref="InvalidOperationException">Nothing on the stack</exception>
        void GoBack();

        /// <inheritdoc cref="GoBack"/>
        Task GoBackAsync();

        /// <summary>
        /// Navigates to a previously <see cref="Configure">configured</see> page.
        /// </summary>
        void NavigateTo(string pageKey, object? parameter = null);

        /// <summary>
        /// Navigates to the page currently in use again to refresh observed items.
        /// </summary>
        /// <remarks>Does not update the navigation history.</remarks>
        Task RefreshAsync();

        /// <summary>
        /// Completes once the window is shown, not when it closes.
        /// </summary>
        Task ShowWindowAsync(string windowKey, object? parameter = null);

        /// <summary>
        /// A null result means the dialog was closed without a decision.
        /// </summary>
        Task<bool?> ShowDialogAsync(string windowKey, string title, object? parameter = null);

        /// <summary>
        /// The result given here is the one returned by ShowDialogAsync for that window key.
        /// </summary>
        void CloseDialog(string windowKey, bool? result);


        /// <summary>
        /// Hands control over to the already running instance.
        /// </summary>
        void SwitchToRunningInstance();
        void RefreshInstallations();

        /// <summary>
        /// The main window, whose frame shows the navigated pages.
        /// </summary>
        System.Windows.Window Window { get; }

        /// <summary>
        /// The current page's navigation parameter if it is a <typeparamref name="T"/>, else the next <typeparamref name="T"/> message; taken only once.
        /// </summary>
        Task<T> ConsumeLastXAsync<T>() where T : class;

        /// <summary>
        /// Ends the current step: closes the last opened dialog with success, or goes back.
        /// </summary>
        void Finish();

        /// <summary>
        /// The navigation history, the current page first.
        /// </summary>
        IReadOnlyList<KeyValuePair<string, object?>> History();

        /// <summary>
        /// Leaves the page of <paramref name="viewModel"/>: closes its dialog with success, or goes back to the previous entry of <paramref name="history"/>.
        /// </summary>
        Task ActivateAndConsumeAsync(IReadOnlyList<KeyValuePair<string, object?>> history, object viewModel);
    }
}
