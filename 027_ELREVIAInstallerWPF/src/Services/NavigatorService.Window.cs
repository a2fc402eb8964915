/*
 * Window-level parts of the navigator. The main window is created lazily on the dispatcher, and
 * its MainFrame holds the current content. ConsumeLastXAsync hands out a parameter of type T once:
 * from the top of the navigation stack, or else from the next T message sent through the
 * messenger. ActivateAndConsumeAsync and Finish either close the dialog showing a view model or go
 * back in the page history.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.Services
{
    public sealed partial class NavigatorService
    {
        private Window? _window;

        public Window Window => _window ??= _currentDispatcherWrapper.Invoke(() => new MainWindow());

        private ContentControl _currentFrame => ((MainWindow)Window).MainFrame;

        public Task<T> ConsumeLastXAsync<T>() where T : class
        {
            if (_navigationStack.TryPop(out var current))
            {
                // The entry is pushed back with its value cleared when that value was a T, so the
                // same parameter is not handed out twice; values of other types stay.
                _navigationStack.Push(new(current.Key, current.Value is T ? null : current.Value));
                if (current.Value is T parameter)
                    return Task.FromResult(parameter);
            }
            var next = new TaskCompletionSource<T>();
            // Works once: the handler unregisters before completing, so only the first T message
            // after this call completes the task.
            _messenger.Register<TaskCompletionSource<T>, T>(next, (recipient, message) =>
            {
                _messenger.Unregister<T>(recipient);
                recipient.TrySetResult(message);
            });
            return next.Task;
        }

        public IReadOnlyList<KeyValuePair<string, object?>> History() => _navigationStack.ToList();

        public async Task ActivateAndConsumeAsync(IReadOnlyList<KeyValuePair<string, object?>> history, object viewModel)
        {
            // A dialog whose content is bound to the view model is closed; without one, going back
            // needs at least two history entries.
            if (_windows.FirstOrDefault(w => w.Value.Content is FrameworkElement element && element.DataContext == viewModel).Key is { } windowKey)
                CloseDialog(windowKey, true);
            else if (history.Count > 1)
                await GoBackAsync().ConfigureAwait(true);
        }

        public void Finish()
        {
            // The last key in the dialog map is closed; with no dialog open, page navigation goes
            // back instead.
            if (_windows.Keys.LastOrDefault() is { } windowKey)
                CloseDialog(windowKey, true);
            else
                GoBack();
        }
    }
}
