/*
 * Defines how plans run: a plan runner runs a whole plan, action runners each run one action type,
 * and StartNewAsync wraps a plan run with progress reporting and error logging.
 */
using ELREVIA.Installer.Models;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.Services;

/// <summary>Runs one action type of a plan.</summary>
public interface IInstallerActionRunner
{
    Type ActionType { get; }
    Task<bool> RunAsync(IInstallerAction action, CancellationToken cancellationToken);
}

/// <summary>Runs installer plans.</summary>
public interface IInstallerPlanRunner
{
    Task<bool> RunAsync(InstallerPlan plan, CancellationToken cancellationToken);

    Task<bool> ExecuteAsync(InstallerPlan plan, CancellationToken cancellationToken) => RunAsync(plan, cancellationToken);

    /// <summary>Runs the plan and reports its course and outcome in <paramref name="progress"/>.</summary>
    async Task<bool> StartNewAsync(InstallerPlanAction planAction, bool isElevated, ILogger logger, TaskProgress progress)
    {
        progress.State = planAction.Plan.Name;
        var result = false;
        try
        {
            result = await RunAsync(planAction.Plan, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Plan '{Name}' failed (elevated: {IsElevated})", planAction.Plan.Name, isElevated);
        }
        // A thrown exception is logged and not rethrown, so it reports as an error just like a
        // false result. Progress reaches 100 either way.
        progress.Completion.Error = !result;
        progress.Progress = 100;
        return result;
    }
}
