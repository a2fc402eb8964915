using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;

namespace ELREVIA.Installer.WPF.Utils;

[ExcludeFromCodeCoverage]
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The mutex is named, so every process in the same session shares it.
    /// </summary>
    private readonly Mutex _mutex;

    /// <summary>Copies started with the same <paramref name="name"/> share one mutex; the first one owns it.</summary>
    public SingleInstance(string? name)
    {
        _mutex = new(true, name ?? "ValreFen.GUI.SingleInstance", out bool createdNew);
        IsAlreadyRunning = !createdNew;
    }

    public bool IsAlreadyRunning { get; }

    public bool IsFirstInstance => !IsAlreadyRunning;

    /// <summary>
    /// WaitOne without a timeout blocks until the mutex is owned and returns only true, so the loop
    /// body never runs.
    /// </summary>
    public void WaitForMutex()
    {
        while (!_mutex.WaitOne())
            Thread.Sleep(0);
    }

    /// <summary>
    /// The message value is ignored; any message brings the main window back to the front.
    /// </summary>
    public void HandleWindowMessage(int msg)
    {
        // Invoke marshals to the UI thread, because window calls must run there.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Application.Current.MainWindow is { } main)
            {
                main.Restore();
            }
        });
    }

    public void Dispose()
    {
        _mutex.Dispose();
    }
}
