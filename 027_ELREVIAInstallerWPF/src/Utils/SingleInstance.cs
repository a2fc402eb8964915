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

    /// <summary>Whether this instance owns the mutex, from creating it or from WaitForMutex.</summary>
    private bool _ownsMutex;

    /// <summary>Copies started with the same <paramref name="name"/> share one mutex; the first one owns it.</summary>
    public SingleInstance(string? name)
    {
        _mutex = new(true, name ?? "ValreFen.GUI.SingleInstance", out bool createdNew);
        IsAlreadyRunning = !createdNew;
        _ownsMutex = createdNew;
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
        _ownsMutex = true;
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

    /// <summary>
    /// An owned mutex is released first, so the next copy does not find it abandoned.
    /// </summary>
    public void Dispose()
    {
        if (_ownsMutex)
            _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
