namespace ELREVIA.Installer.Models;

/// <summary>A plan as it was requested, before the user confirmed it and its signature warnings.</summary>
public sealed record UnresolvedInstallerPlan(string Name, string Description) : InstallerPlan(Name, Description);

/// <summary>A signature warning met while a plan is prepared (e.g. an untrusted intermediate certificate); the plan goes on only once the user approves it.</summary>
public sealed class IntermediateSignatureWarning(string message)
{
    private readonly TaskCompletionSource<bool> _approval = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string Message { get; } = message;
    public Task<bool> WhenApproved => _approval.Task;
    public void Approve(bool approved) => _approval.TrySetResult(approved);
}
