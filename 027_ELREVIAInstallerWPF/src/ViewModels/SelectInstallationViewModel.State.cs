/*
 * Holds the state of the installation selection page. The navigator is resolved from Ioc.Default
 * and the customization is read when the view model is created. SelectInstallation records every
 * selection but enables continue only when the selected item actually changes.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.DependencyInjection;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed partial class SelectInstallationViewModel
{
    /// <summary>
    /// Ioc.Default must be configured and hold an INavigator before this view model is created, or
    /// GetRequiredService throws.
    /// </summary>
    private readonly INavigator navigator = Ioc.Default.GetRequiredService<INavigator>();
    private readonly ICustomization customization = WPF.Customization.Current;
    private readonly ObservableCollection<Installation> installations = new();
    private string? explanation;
    private string? error;
    private bool continueEnabled;
    private Installation? selectedItem;
    private Installation? currentSelection;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) => SetProperty(ref field, value, propertyName);

    private void SelectInstallation(Installation? value)
    {
        // Stored even when the value equals the current selection.
        currentSelection = value;
        // ContinueEnabled changes only on a real change of SelectedItem; selecting null disables
        // it.
        if (Set(ref selectedItem, value, nameof(SelectedItem)))
            ContinueEnabled = value is not null;
    }

    /// <summary>Before a selection request has arrived there is nothing to apply: continue only leaves the view.</summary>
    private Task ContinueCommand_ExecuteAsync() => navigator.ActivateAndConsumeAsync(navigator.History(), this);
}
