using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Deployment.Repository;
using Deployment.Repository.Setup;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed partial class InstallationCardViewModel
{
    private readonly INavigator _navigator;
    private readonly IInstallationTarget _installationTarget;
    private readonly IDispatcher _dispatcher;
    private readonly IMessenger _messenger;
    private readonly IPackageDBContext _packageDBContext;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly ISetupRepositoryProvider _setupRepositoryProvider;
    private readonly IDialogService _dialogService;
    private ObservableTask? _opTask;

    private bool _installAction;

    /// <summary>A card made by the installations list: the other services come from the application's services.</summary>
    public InstallationCardViewModel(INavigator navigator, ISettingsProvider settingsProvider, ITime time, IMessenger messenger, Installation installation)
        : this(installation, navigator, ServiceLocator.CurrentLocator.GetRequiredService<IInstallationTarget>(), ServiceLocator.CurrentLocator.GetRequiredService<IPackageRepositoryProvider>(),
               ServiceLocator.CurrentLocator.GetRequiredService<ISetupRepositoryProvider>(), ServiceLocator.CurrentLocator.GetRequiredService<IDialogService>(),
               ServiceLocator.CurrentLocator.GetRequiredService<IDispatcher>(), messenger, ServiceLocator.CurrentLocator.GetRequiredService<IPackageDBContext>())
    {
        // The repair command makes the card's task (its installation in value) and sends the message: the card carries the repair out.
        messenger.Register<InstallationCardViewModel, WPF.Messages.RepairInstallationMessage>(this, (card, _) => card.RepairAsync());
    }

    /// <summary>The installation as the settings page lists it.</summary>
    public IInstallationInfo Model => new InstallationCardModel(Installation);

    public string? InstallationPath => Installation?.InstallPath;

    public bool InstallAction { get => _installAction; set => SetProperty(ref _installAction, value); }

    /// <summary>The card's only check, the setup update search, runs in its constructor.</summary>
    public bool IsCheckDone => true;

    /// <summary>The installed add-ons a newer version is available for.</summary>
    private IEnumerable<AddOn>? _outdatedAddOns => Installation?.AddOns.Where(a => a.IsOutdated);

    /// <summary>Repairs the installation of the card's pending repair task (the engine restores its missing setup files and add-on packages).</summary>
    private async void RepairAsync()
    {
        if (RunningTask is not { State: TaskState.Queued, value: Installation installation } task)
            return;
        try
        {
            await task.ExecuteAsync(installation.RepairAsync);
        }
        catch (Exception ex)
        {
            _dialogService.ShowError(ex.Message, Properties.Resources.installation_failed);
        }
        finally
        {
            RunningTask = null;
        }
    }

    /// <summary>Runs the setup update as the card's task: a new installation of the newer setup with the same add-ons.</summary>
    private async Task InstallSetupUpdateAsync(ArtifactId<SetupKey, SetupVersion> id)
    {
        var task = new ObservableTask($"{Installation.Name} → {id.Version}") { value = Installation };
        RunningTask = task;
        try
        {
            await task.ExecuteAsync(() => _installationTarget.CreateUpdatedInstallationAsync(Installation, id));
            _navigator.RefreshInstallations();
        }
        catch (Exception ex)
        {
            _dialogService.ShowError(ex.Message, Properties.Resources.installation_failed);
        }
        finally
        {
            RunningTask = null;
        }
    }
}
