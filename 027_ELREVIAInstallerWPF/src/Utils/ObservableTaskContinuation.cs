using ELREVIA.Installer;

namespace ELREVIA.Installer.WPF.Utils;

public static class ObservableTaskContinuation
{
    /// <summary>When <paramref name="task"/> has run: <paramref name="action"/> on the dispatcher if it succeeded, else <paramref name="catcher"/> with its failure (not when cancelled).</summary>
    public static ObservableTask WithContinuation(this ObservableTask task, Action<ObservableTask> action, Action<Exception> catcher, IDispatcher currentDispatcher)
    {
        _ = task.TaskCompletion.Task.ContinueWith(t =>
        {
            if (t.Result)
                currentDispatcher.Invoke(() => action(task));
            else if (task.State != TaskState.Cancelled)
                catcher(new InvalidOperationException(task.Description));
        }, TaskScheduler.Default);
        return task;
    }
}
