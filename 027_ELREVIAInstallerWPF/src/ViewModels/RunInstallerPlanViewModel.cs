using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Runs the installer plan its dialog is shown with (else the plan left in the navigator) and
/// reports its progress.
/// </summary>
public sealed class RunInstallerPlanViewModel : ViewModelBase, IActivatable
{
    public ObservableTask RunningTask { get; private set; }
    public TaskProgress TaskProgress { get; private set; }

    public string Info { get; private set; }
    public bool? Result { get; private set; }

    private readonly IInstallerPlanRunner installerPlanRunner;
    private readonly INavigator navigator;
    private readonly ILogger<RunInstallerPlanViewModel> logger;

    public RunInstallerPlanViewModel(IInstallerPlanRunner installerPlanRunner, INavigator navigator, IMessenger messenger, ILogger<RunInstallerPlanViewModel> logger)
    {
        this.installerPlanRunner = installerPlanRunner;
        this.logger = logger;
        this.navigator = navigator;
        // Not RegisterViewProcessAction(messenger): MainViewModel runs the plans sent by message,
        // a second registration here would run each of them twice.
    }

    public Task ActivateAsync(object? parameter)
    {
        // Not awaited: the dialog opens while the plan runs, so Finish can close it afterwards.
        _ = Start(parameter as InstallerPlanMessage);
        return Task.CompletedTask;
    }

    public void Standby()
    {

    }

    private void RegisterViewProcessAction(IMessenger messenger)
    {
        // The handler is async and its returned task is not observed by the messenger, so an
        // exception from the run is not surfaced here.
        messenger.Register<InstallerPlanMessage>(this, async (recipient, m) => {
            Result = await StartViewProcessDialogAsync(m);
        });
    }

    private async Task<bool> StartViewProcessDialogAsync(InstallerPlanMessage msg)
    {
        // A fresh TaskProgress per run, so a previous run's completion or error state never
        // carries into the next one.
        this.TaskProgress = new TaskProgress();
        OnPropertyChanged(nameof(TaskProgress));

        using (logger.BeginPluginScope(msg.PlanAction.Plan))
        {
            logger.LogInformation("Running plan '{Name}: {Description}'...", msg.PlanAction.Plan.Name, msg.PlanAction.Plan.Description);

            var result = await installerPlanRunner
                .StartNewAsync(msg.PlanAction, msg.IsElevated, logger, TaskProgress);

            // Success is judged by the progress completion flag, not by the value StartNewAsync
            // returns.
            return !TaskProgress.Completion.Error;
        }
    }

    public async Task Start(InstallerPlanMessage? message = null)
    {
        // The plan is the dialog's parameter, else the navigator's last queued InstallerPlanMessage;
        // it runs once the dialog is open (yield). The navigator only finishes when the run ended
        // without error, so a failed run stays on this view.
        await Task.Yield();
        var result = await StartViewProcessDialogAsync(message ?? await navigator.ConsumeLastXAsync<InstallerPlanMessage>());

        if (result) 
            navigator.Finish();
    }
}
