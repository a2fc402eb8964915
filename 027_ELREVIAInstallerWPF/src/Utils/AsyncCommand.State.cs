/*
 * Holds the state of the parameterless async command: the action to run, an optional condition,
 * and an idle flag. Together the condition and the flag decide whether the command can run. It
 * also provides hooks for failures and for completion.
 */
using System.Diagnostics;

namespace ELREVIA.Installer.WPF.Utils;

public partial class AsyncCommand
{
    private Func<Task> action;
    private readonly Func<object?, bool>? canExecute;
    private bool idle = true;

    /// <summary>Not running, and the command's condition (if any) holds.</summary>
    private bool isExecutable
    {
        // The condition is given null, since the command passes no parameter.
        get => idle && (canExecute?.Invoke(null) ?? true);
        // Setting changes only the idle flag; the condition is still checked on every read.
        set => idle = value;
    }

    public AsyncCommand(Func<Task> execute) => action = execute;
    public AsyncCommand(Action execute) : this(() => { execute(); return Task.CompletedTask; }) { }
    /// <summary>
    /// The parameter-taking delegate is always called with null.
    /// </summary>
    public AsyncCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null) : this(() => execute(null)) => this.canExecute = canExecute;

    public static AsyncCommand Create(Action execute) => new(execute);
    public static AsyncCommand Create(Func<Task> execute) => new(execute);
    public static AsyncCommand<T> Create<T>(Func<T?, Task> execute) => new(p => execute(p));

    /// <summary>
    /// Replaces the action after construction.
    /// </summary>
    public void SetExecutableAction(Func<Task> execute) => action = execute;

    protected virtual Task OnExceptionAsync(Exception ex)
    {
        // By default a failure is only traced; derived commands can override this.
        Trace.TraceError(ex.ToString());
        return Task.CompletedTask;
    }

    protected virtual void OnFinally() { }
}
