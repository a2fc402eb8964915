/*
 * Implements IDispatcher by passing every callback to the running WPF application's Dispatcher, so
 * holders of an IDispatcher can run work on the UI thread.
 */
using System.Diagnostics.CodeAnalysis;

namespace ELREVIA.Installer.WPF.Utils;

[ExcludeFromCodeCoverage]
public sealed class ApplicationDispatcher : IDispatcher
{
    public void Invoke(Action callBack)
    {
        // Invoke blocks the caller until the callback has run on the UI thread, while the async
        // forms let the caller await it instead.
        App.Current.Dispatcher.Invoke(callBack);
    }

    public async Task InvokeAsync(Action callBack)
    {
        await App.Current.Dispatcher.InvokeAsync(callBack);
    }

    public TResult Invoke<TResult>(Func<TResult> callBack)
    {
        return App.Current.Dispatcher.Invoke(callBack);
    }

    public async Task<TResult> InvokeAsync<TResult>(Func<TResult> callBack)
    {
        return await App.Current.Dispatcher.InvokeAsync(callBack);
    }
}
