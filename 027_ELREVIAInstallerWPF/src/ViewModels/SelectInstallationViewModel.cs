/*
 * Backs a dialog that lists installations and lets the user pick one. ActivateAsync takes a
 * SelectInstallationViewModelParameter, loads the list and texts through it, and preselects the
 * first entry. It then rebinds ContinueCommand. From then on, continuing first asks
 * customization.OnClosingQueryAsync. Unless that returns true, it applies currentSelection through
 * the parameter and activates the navigator's history with this view model.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed partial class SelectInstallationViewModel : ViewModelBase, IActivatable
{
    public string? Explanation
    {
        get => explanation;
        set => Set(ref explanation, value);
    }

    public string? Error
    {
        get => error;
        set => Set(ref error, value);
    }

    public bool ContinueEnabled
    {
        get => continueEnabled;
        set => Set(ref continueEnabled, value);
    }

    public Installation? SelectedItem
    {
        get => selectedItem;
        // Writes go through SelectInstallation rather than a plain Set, so a selection change
        // follows that method's rules.
        set => SelectInstallation(value);
    }

    public IEnumerable<Installation> Installations => installations;

    public IAsyncCommand ContinueCommand { get; } = new AsyncCommand(() => { });

    public bool Autostart { get; private set; }

    public SelectInstallationViewModel()
    {
        ContinueCommand.SetExecutableAction(ContinueCommand_ExecuteAsync);
    }

    public async Task ActivateAsync(object? parameter)
    {
        var modelParameter = parameter as SelectInstallationViewModelParameter;
        // Any other parameter, null included, returns early and leaves the previous contents in
        // place.
        if (modelParameter == null)
            return;

        Func<Task> finishAction = async () =>
        {
            // The lambda reads currentSelection when continue runs, not when the lambda is built.
            await modelParameter.ApplySelection(currentSelection!);
            await navigator.ActivateAndConsumeAsync(navigator.History(), this);
        };

        var values = await modelParameter.GetInstallationsInformation();

        Explanation = values.Explanation;
        installations.Import(values.Installations!);
        // An empty list keeps continue disabled.
        continueEnabled = Installations.Any();
        Error = values.Error;
        // The first installation is preselected, or null for an empty list.
        var value = Installations.FirstOrDefault();
        selectedItem = value;
        currentSelection = value;
        Autostart = values.Autostart;
        // The fields above were written without notification: the cached dialog shows them now.
        OnPropertyChanged(string.Empty);
        ContinueCommand.SetExecutableAction(async () =>
        {
            if (!await customization.OnClosingQueryAsync()) { await finishAction(); }
        });
    }

    public void Standby()
    {

    }
}
