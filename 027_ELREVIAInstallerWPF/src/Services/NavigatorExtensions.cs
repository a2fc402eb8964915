using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Messages;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>The installation card's ways to the add-on manager and to the removal of an installation.</summary>
public static class NavigatorExtensions
{
    public static Task NavigateChangeInstallation(this INavigator navigator, Installation installation)
    {
        navigator.NavigateTo(Navigation.InstallationDetail, installation);
        return Task.CompletedTask;
    }

    /// <summary>Asks whether to remove the installation; if so, runs the removal plan in the plan dialog and reloads the installations.</summary>
    public static async Task NavigateUninstallDialog(this INavigator navigator, Installation installation)
    {
        var question = new MessageBoxMessage(installation.Name, Properties.Resources.setup_removal_confirmation, (int)MessageBoxButton.YesNo);
        if (!await WeakReferenceMessenger.Default.Send(question, "Request").Task) return;
        var plan = new InstallerPlan(Properties.Resources.setup_removal_confirmation, installation.Name) { Actions = [new RemoveInstallationAction(installation)] };
        await navigator.ShowDialogAsync(Navigation.RunInstallerPlan, installation.Name, new InstallerPlanMessage(plan, _ => { }));
        navigator.RefreshInstallations();
    }
}
