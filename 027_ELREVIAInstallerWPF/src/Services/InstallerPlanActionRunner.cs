using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>Asks for the runner of a whole plan; <see cref="Options"/> says how its task relates to the asking one.</summary>
public sealed class RequestActionRunnerMessage(TaskCreationOptions options) : RequestMessage<IInstallerActionRunner>
{
    public TaskCreationOptions Options { get; } = options;
}

/// <summary>Runs a plan's actions in order, each through the registered runner of its type; stops at the first that fails.</summary>
internal sealed class InstallerPlanActionRunner(IEnumerable<IInstallerActionRunner> runners) : IInstallerActionRunner
{
    public Type ActionType => typeof(InstallerPlan);

    public async Task<bool> RunAsync(IInstallerAction action, CancellationToken cancellationToken)
    {
        foreach (var step in ((InstallerPlan)action).Actions)
        {
            if (runners.FirstOrDefault(r => r.ActionType == step.GetType()) is not { } runner || !await runner.RunAsync(step, cancellationToken).ConfigureAwait(true))
                return false;
        }
        return true;
    }
}
