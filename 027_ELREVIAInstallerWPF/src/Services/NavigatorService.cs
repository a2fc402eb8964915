/*
 * Shows the installer's pages inside a frame and in separate windows. Each page is created once
 * from a key-to-type registry and then reused. Before any page is shown, the main wizard model is
 * handed to its view model, which is activated with the given parameter. A page leaving the frame,
 * or a window closing, puts its view model on standby. Frame navigation keeps a stack of keys and
 * parameters that GoBack and RefreshAsync replay. Windows are tracked by key, so an open window
 * can be reused or closed with a result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ELREVIA.Installer.WPF.Services
{
    [ExcludeFromCodeCoverage]
    public sealed partial class NavigatorService : ViewModelBase, INavigator, IHostedService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IDispatcher _currentDispatcherWrapper;
        private readonly IMessenger _messenger;
        private readonly Dictionary<string, Type> _registry = new();
        /// <summary>
        /// Cache of created pages by key; the same element instance is handed out for frame, window
        /// and dialog use.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _elements = new();
        private readonly Dictionary<string, Window> _windows = new();
        /// <summary>
        /// History of page keys with their parameters; the top entry is the page now in the frame
        /// once NavigateTo has pushed it.
        /// </summary>
        private readonly Stack<KeyValuePair<string, object?>> _navigationStack = new();

        /// <summary>
        /// Empty string until the first NavigateTo has completed.
        /// </summary>
        public string CurrentPageKey => _navigationStack.Count == 0 ? string.Empty : _navigationStack.Peek().Key;

        public NavigatorService(IServiceProvider serviceProvider, IDispatcher currentDispatcherWrapper, IMessenger messenger)
        {
            _serviceProvider = serviceProvider;
            _currentDispatcherWrapper = currentDispatcherWrapper;
            _messenger = messenger;

            // Only these four pages are registered here. Any other key throws KeyNotFoundException
            // when its page is first created, unless it is added through Configure.
            Configure(PageKeys.ElreviaInstallationProgressMetadata, typeof(Dialogs.InstallationWizardMetadataOverviewPage));
            Configure(PageKeys.ElreviaInstallationProgressConfirmation, typeof(Views.InstallationWizardMetadataConfirmationPage));
            Configure(PageKeys.ElreviaInstallationProgressProgress, typeof(Views.InstallationWizardProgressPage));
            Configure(PageKeys.ElreviaInstallationProgressSummary, typeof(Views.InstallationWizardCompletedPage));
        }

        /// <summary>
        /// Navigates again to the top entry, which reactivates its view model with the stored
        /// parameter. The stack is left unchanged, and the call does nothing when the stack is
        /// empty.
        /// </summary>
        public async Task RefreshAsync()
        {
            // Refresh current view
            if (_navigationStack.TryPeek(out KeyValuePair<string, object?> currentItem))
            {
                await NavigateAsync(currentItem.Key, currentItem.Value).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The returned task is discarded, so callers cannot await GoBackAsync or observe its
        /// exceptions through this method.
        /// </summary>
        public void GoBack()
        {
            _ = GoBackAsync();
        }

        public async Task GoBackAsync()
        {
            // Two entries are needed, so the first page is never popped; with a single entry the
            // call does nothing.
            if (_navigationStack.Count > 1)
            {
                // Remove current entry
                _ = _navigationStack.Pop();

                // Navigate to the previous entry
                KeyValuePair<string, object?> previousPage = _navigationStack.Peek();
                // The previous entry stays on the stack as the current page and is reactivated
                // with its original parameter.
                await NavigateAsync(previousPage.Key, previousPage.Value).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The entry is pushed only after NavigateAsync succeeds, so a failed activation leaves the
        /// stack unchanged. Navigating to the current key pushes a second entry for the same key.
        /// </summary>
        public async void NavigateTo(string pageKey, object parameter = null)
        {
            await NavigateAsync(pageKey, parameter).ConfigureAwait(true);
            _navigationStack.Push(new KeyValuePair<string, object?>(pageKey, parameter));
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the key is already registered.
        /// </summary>
        public void Configure(string key, Type elementType) => _registry.Add(key, elementType);

        public async Task ShowWindowAsync(string windowKey, object? parameter = null)
        {
            // A window already open under this key is brought to the front instead. The parameter
            // is then ignored and the view model is not reactivated.
            if (_windows.TryGetValue(windowKey, out Window? existingWindow))
            {
                _ = existingWindow.Activate();
                return;
            }

            FrameworkElement element = await GetFrameworkElementAsync(windowKey, parameter).ConfigureAwait(true);
            Window? visibleWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

            Window window = new();

            // A local handler, so it can unsubscribe itself. It puts the view model on standby and
            // detaches the cached element, so that element can be hosted again. It also removes
            // the key, so the next call builds a new window.
            void WindowClosed(object? a, EventArgs b)
            {
                window.Closed -= WindowClosed;
                if (element.DataContext is IActivatable activatable)
                {
                    activatable.Standby();
                }

                window.Content = null;
                _ = _windows.Remove(windowKey);
            }
            lock (_windows)
            {
                window.Closed += WindowClosed;
                _windows[windowKey] = window;
            }

            window.Content = element;
            // When the element's Tag is null, the window keeps its default title.
            window.Title = element.Tag?.ToString() ?? window.Title;

            window.MinWidth = 1200;
            window.MinHeight = 800;
            window.MaxWidth = 1400;
            window.MaxHeight = 900;
            window.Width = 1280;
            window.Height = 860;

            if (visibleWindow != null)
            {
                window.Owner = visibleWindow;
                Rect rectangle = visibleWindow.RestoreBounds;

                // The window is centred on the owner's restored bounds. For an owner at Left 100,
                // Top 50, size 1600 by 1000: Top = 50 + (1000 - 860) / 2 = 120, and Left = 100 +
                // (1600 - 1280) / 2 = 260.
                window.Top = rectangle.Top + ((rectangle.Height - window.Height) / 2);
                window.Left = rectangle.Left + ((rectangle.Width - window.Width) / 2);
                window.WindowStartupLocation = WindowStartupLocation.Manual;
            }

            window.Show();
        }

        public async Task<bool?> ShowDialogAsync(string windowKey, string title, object? parameter = null)
        {
            FrameworkElement element = await GetFrameworkElementAsync(windowKey, parameter).ConfigureAwait(true);

            bool? RunDialog()
            {
                Window window = new()
                {
                    Title = title,
                    Content = element,
                    Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };

                // Registration lets CloseDialog find this window while ShowDialog is open. Unlike
                // ShowWindowAsync, an existing entry under the key is overwritten. Standby runs
                // only when the dialog is closed through CloseDialog.
                _windows[windowKey] = window;
                bool? result = window.ShowDialog();
                _ = _windows.Remove(windowKey);
                window.Owner = null;
                // Clearing the content frees the cached element to be hosted by a later window or
                // frame.
                window.Content = null;
                return result;
            }

            return _currentDispatcherWrapper.Invoke(RunDialog);
        }

        public void CloseDialog(string windowKey, bool? result)
        {
            _currentDispatcherWrapper.Invoke(() =>
            {
                // Does nothing when no window is registered under the key. Removing the key first
                // leaves nothing for RunDialog or WindowClosed to remove.
                if (_windows.Remove(windowKey, out Window? window))
                {
                    if (window.Content is FrameworkElement { DataContext: IActivatable avm })
                    {
                        avm.Standby();
                    }
                    window.DialogResult = result;
                    window.Close();
                    window.Owner = null;
                }
            });
        }

        /// <summary>
        /// Prefers the first visible tracked window and falls back to the main window. A minimized
        /// window is restored before activation, and nothing happens when neither window exists.
        /// </summary>
        public void SwitchToRunningInstance()
        {
            _currentDispatcherWrapper.Invoke(() =>
            {
                // get MainWindow
                Window? mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

                // get first running window
                Window? runningWindow = _windows.Values.FirstOrDefault(w => w.IsVisible) ?? mainWindow;
                if (runningWindow == null)
                {
                    return;
                }

                if (runningWindow.WindowState == WindowState.Minimized)
                {
                    runningWindow.WindowState = WindowState.Normal;
                }
                _ = runningWindow.Activate();
            });
        }

        /// <summary>
        /// Tells the installations list the installations as they are now (e.g. after a removal).
        /// </summary>
        public void RefreshInstallations() => _ = _messenger.Send(new InstallationsUpdatedMessage(_serviceProvider.GetRequiredService<ELREVIA.Installer.Services.IInstallationTarget>().GetInstallations().ToArray()));

        private async Task<FrameworkElement> GetFrameworkElementAsync(string key, object? parameter)
        {
            if (!_elements.TryGetValue(key, out FrameworkElement? element))
            {
                // Created through the container, so the page's constructor arguments, such as its
                // view model, are resolved from services. This happens on the dispatcher because
                // WPF elements belong to the thread that creates them.
                element = _currentDispatcherWrapper.Invoke(() => (FrameworkElement)ActivatorUtilities.CreateInstance(_serviceProvider, _registry[key]));
                _elements[key] = element;
            }

            if (element.DataContext is IInstallationProgressViewModel vm)
            {
                // Assigned on every request and before activation, so ActivateAsync can already
                // use the main model.
                vm.MainModel = _serviceProvider.GetRequiredService<IInstallationWizardMainViewModel>();
            }

            if (element.DataContext is IActivatable activatable)
            {
                // Runs on every request, including for cached pages, each time with the new
                // parameter.
                await activatable.ActivateAsync(parameter).ConfigureAwait(true);
            }

            return element;
        }

        private async Task NavigateAsync(string key, object? parameter)
        {
            FrameworkElement element = await GetFrameworkElementAsync(key, parameter).ConfigureAwait(true);

            // The old view model goes on standby only after the new page has been activated. It is
            // skipped when the same page is shown again, so a refresh does not put the page on
            // standby right before it is displayed.
            if (_currentFrame.Content is FrameworkElement oldPage && oldPage.DataContext is IActivatable oldvm && element != oldPage)
            {
                oldvm.Standby();
            }

            _currentFrame.Content = element;
        }

        /// <summary>
        /// As a hosted service it does no work on start or stop.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
