namespace ELREVIA.Installer;

public static class ObservableTaskExtensions
{
    /// <summary>Blocks until the task has run: throws OperationCanceledException when it was cancelled, InvalidOperationException (its description) when it failed.</summary>
    public static void AwaitEx(this ObservableTask task)
    {
        var succeeded = task.TaskCompletion.Task.GetAwaiter().GetResult();
        if (task.State == TaskState.Cancelled) throw new OperationCanceledException(task.Description);
        if (!succeeded) throw new InvalidOperationException(task.Description);
    }

    /// <summary>Blocks until the task has completed and gives its result.</summary>
    public static T AwaitEx<T>(this Task<T> task) => task.GetAwaiter().GetResult();
}
