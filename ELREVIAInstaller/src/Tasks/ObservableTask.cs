using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer;

public enum TaskState { Queued, WaitingForQueue, Busy, Completed, Failed, Cancelled }

public enum TaskDescription { None, Packages, PMInstall, PMUpdate }

/// <summary>Sent by <see cref="ObservableTask.ShowMessageAsync"/>: a text a task wants the user to see.</summary>
public sealed record TaskMessage(Guid TaskGuid, string Text);

/// <summary>A unit of installer work the UI can watch: name, description, state, cancellation and its result.</summary>
public class ObservableTask : ObservableObject, IDisposable
{
    private static readonly ConcurrentDictionary<Guid, ObservableTask> Running = new();
    private static readonly AsyncLocal<Guid?> ScopeGuid = new();
    private readonly Stack<Func<Task>> _undo = new();
    private string _description = "";
    private TaskState _state;

    public ObservableTask() : this("", false) { }

    /// <summary>A task named <paramref name="name"/> that starts with <paramref name="description"/>.</summary>
    public ObservableTask(string description, string name) : this(description) => Name = name;

    public ObservableTask(string descriptionWhenEnqueued, bool isStarted = false)
    {
        Name = _description = descriptionWhenEnqueued;
        _state = isStarted ? TaskState.Busy : TaskState.Queued;
    }

    public string Name { get; set; }
    public Guid Guid { get; } = Guid.NewGuid();
    /// <summary>Anything the task is about (e.g. the installation being repaired).</summary>
    public object? value;
    public bool Silent { get; init; }
    public TaskDescription TaskDescription { get; set; }
    public IMessenger MessengerInstance { get; init; } = WeakReferenceMessenger.Default;
    public CancellationTokenSource TokenSource { get; private set; } = new();
    public CancellationTokenSource CancellationTokenSource { get => TokenSource; init => TokenSource = value; }
    public CancellationToken CancellationToken => TokenSource.Token;
    public TaskCompletionSource<bool> TaskCompletion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public int Progress { get; private set; }

    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public TaskState State { get => _state; set => SetProperty(ref _state, value); }

    /// <summary>The task the current code runs for (see <see cref="CreateScope"/>), if it is still running.</summary>
    public static ObservableTask? Current => ScopeGuid.Value is { } guid && Running.TryGetValue(guid, out var task) ? task : null;

    /// <summary>Takes the Description and State properties of <paramref name="update"/> (e.g. an anonymous object), where it has them.</summary>
    public void Update(object update)
    {
        if (update.GetType().GetProperty(nameof(Description))?.GetValue(update) is string description) Description = description;
        if (update.GetType().GetProperty(nameof(State))?.GetValue(update) is TaskState state) State = state;
    }

    public void ReportProgress(int percent) => SetProperty(ref _progress, Math.Clamp(percent, 0, 100), nameof(Progress));
    private int _progress;

    /// <summary>Registers a step that reverts what the task has done; run last-first when the task fails.</summary>
    public void AddUndo(Func<Task> undo) => _undo.Push(undo);

    /// <summary>Registers an undo step that, while it runs, the task describes as "<paramref name="UndoWording"/> <paramref name="UndoReference"/>".</summary>
    public Task AddUndo(Func<Task> undo, object UndoWording, string UndoReference)
    {
        AddUndo(() => { Description = $"{UndoWording} {UndoReference}"; return undo(); });
        return Task.CompletedTask;
    }

    public Task ShowMessageAsync(string text)
    {
        MessengerInstance.Send(new TaskMessage(Guid, text));
        return Task.CompletedTask;
    }

    /// <summary>Runs <paramref name="work"/> as this task: Busy while it runs, then Completed, Cancelled or Failed (after its undo steps); the completion gets the outcome.</summary>
    public Task ExecuteAsync(Func<Task> work) => RunAsync(async () => { await work().ConfigureAwait(true); return true; }, rethrow: true);

    /// <summary>Runs <paramref name="function"/> as a new task named <paramref name="name"/>; its result is the task's outcome.</summary>
    public static Task<bool> Schedule(string name, Func<ObservableTask, Task<bool>> function)
    {
        var task = new ObservableTask(name);
        return task.RunAsync(() => function(task), rethrow: false);
    }

    private async Task<bool> RunAsync(Func<Task<bool>> work, bool rethrow)
    {
        Running[Guid] = this;
        using var scope = CreateScope(Guid);
        State = TaskState.Busy;
        try
        {
            var result = await work().ConfigureAwait(true);
            if (!result) await UndoAsync().ConfigureAwait(true);
            State = result ? TaskState.Completed : TaskState.Failed;
            TaskCompletion.TrySetResult(result);
            return result;
        }
        catch (Exception ex)
        {
            State = ex is OperationCanceledException ? TaskState.Cancelled : TaskState.Failed;
            Description = ex.Message;
            await UndoAsync().ConfigureAwait(true);
            TaskCompletion.TrySetResult(false);
            if (rethrow) throw;
            return false;
        }
        finally
        {
            Running.TryRemove(Guid, out _);
        }
    }

    private async Task UndoAsync()
    {
        while (_undo.TryPop(out var undo)) await undo().ConfigureAwait(true);
    }

    /// <summary>Makes the task with <paramref name="guid"/> the current one for the code run until the scope is disposed.</summary>
    public static IDisposable CreateScope(Guid guid)
    {
        var previous = ScopeGuid.Value;
        ScopeGuid.Value = guid;
        return new Scope(() => ScopeGuid.Value = previous);
    }

    public static ObservableTask<T> Create<T>(Func<Task<T>> work) => new(work);

    /// <summary>A task that is reported on while it runs (Busy from the start) and ended by <see cref="EndStage"/>.</summary>
    public static ObservableTask CreateTask(string name) => new(name, isStarted: true);

    /// <summary>Ends the task's work as done.</summary>
    public void EndStage()
    {
        ReportProgress(100);
        State = TaskState.Completed;
        TaskCompletion.TrySetResult(true);
    }

    public void Dispose()
    {
        TokenSource.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}

/// <summary>A task that produces a result; <see cref="TaskObject"/> starts the work on first use.</summary>
public sealed class ObservableTask<T>(Func<Task<T>> work) : ObservableTask
{
    private Task<T>? _task;
    public Task<T>? TaskObject => _task ??= RunAsync();

    private async Task<T> RunAsync()
    {
        T result = default!;
        await ExecuteAsync(async () => result = await work().ConfigureAwait(true)).ConfigureAwait(true);
        return result;
    }
}

/// <summary>Progress of the running installation as the UI shows it.</summary>
public sealed class TaskProgress : ObservableObject
{
    public const double DefaultProgress = 0;
    private string _state = "";
    private double _progress = DefaultProgress;

    public string State { get => _state; set => SetProperty(ref _state, value); }
    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }
    public TaskCompletion Completion { get; } = new();
    public InstallationTaskInfo InstallationTaskInfo { get; } = new();
}

public sealed class TaskCompletion
{
    public bool Error { get; set; }
}

public sealed class InstallationTaskInfo
{
    public double InstallationPercentage { get; set; }
    public double PackageInstallationPercentage { get; set; }
}
