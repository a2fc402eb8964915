/*
 * Holds the typed command's action and a running flag, with a failure hook that only traces and an
 * empty completion hook.
 */
using System.Diagnostics;

namespace ELREVIA.Installer.WPF.Utils;

public sealed partial class AsyncCommand<T>
{
    private readonly Func<T, Task> action;
    private bool isExecutable = true;

    public AsyncCommand(Func<T, Task> execute) => action = execute;

    private Task OnExceptionAsync(Exception ex)
    {
        Trace.TraceError(ex.ToString());
        return Task.CompletedTask;
    }

    private void OnFinally() { }
}
