/*
 * Lets a component hand a named, cancellable update callback to a scheduler together with its
 * interval.
 */
namespace Deployment.UpdateScheduler.Services.UpdateScheduler;

public interface IUpdateScheduler
{
    void RegisterUpdater(string name, TimeSpan interval, Func<CancellationToken, Task> updater);
}
