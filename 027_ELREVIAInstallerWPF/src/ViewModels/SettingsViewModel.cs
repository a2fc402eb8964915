/*
 * Builds the settings page: reloadable lists of setup channels, add-on channels and installations,
 * plus default gateway and runtime installations taken from the settings. Each list is a
 * ViewModelReloadCollection registered with the messenger for success and failure messages.
 * RefreshMeMessage sets the busy flag or reloads the setup channels.
 * ResourceSearchCompletedMessage is answered by finding a channel by its display name.
 * ActivateAsync loads the "settings" store and copies the current defaults into the selections.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository.Setup;
using Deployment.Repository.Package;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase, IActivatable
{
    public IViewModelCollection<ISetupRepository> SetupChannels { get; }

    public IViewModelCollection<IPackageRepository> AddOnChannels { get; }

    public IViewModelCollection<IInstallationInfo> Installations { get; }

    public bool IsBusyOrNotElevated => isBusyOrNotElevated;

    public IInstallationInfo? DefaultGateway { get; private set; }
    public IInstallationInfo? DefaultControl { get; private set; }

    public IInstallationInfo? SelectedGateway
    {
        get => selectedGateway;
        // Passes the old value, the new value and a lambda that writes what it receives into
        // settings.GatewayVersionPath.
        set => SelectedInstallationChanged(selectedGateway, value, (settings, v) => settings.GatewayVersionPath = v);
    }

    public IInstallationInfo? SelectedControl
    {
        get => selectedControl;
        set => SelectedInstallationChanged(selectedControl, value, (settings, v) => settings.RuntimeVersionPath = v);
    }

    /// <summary>
    /// Read live on each get; true only when the service is installed and IsElevated is true.
    /// </summary>
    public bool IsServiceSettingEnabled => serviceConfiguration.IsInstalled && serviceConfiguration.IsElevated;

    public SettingsViewModel(
        ISettingsProvider settingsProvider,
        IServiceConfiguration serviceConfiguration,
        ISetupRepositoryProvider setupRepositoryProvider,
        IPackageRepositoryProvider addOnRepositoryProvider,
        IInstallationsViewModel installationsViewModel,
        IDispatcher currentDispatcherWrapper,
        IMessenger messenger)
    {
        this.settingsProvider = settingsProvider;
        this.serviceConfiguration = serviceConfiguration;

        // Kept as lambdas, so each call reads LoadedRepositories again instead of reusing the
        // snapshot taken for the initial list.
        var loadSetupChannels = () => setupRepositoryProvider.LoadedRepositories.Select(repo => new ChannelModel(repo)).ToList();
        var loadAddOnChannels = () => addOnRepositoryProvider.LoadedRepositories.Select(repo => new AddOnChannelModel(repo)).ToList();

        SetupChannels = new ViewModelReloadCollection<ISetupRepository>(setupRepositoryProvider.LoadedRepositories.Select(repo => new ChannelModel(repo)).ToList())
        {
            Dispatcher = currentDispatcherWrapper
        }.RegisterForFailureMessages(messenger)
         .RegisterForSuccessMessages(messenger, loadSetupChannels, () => setupRepositoryProvider.LoadedRepositories);
        AddOnChannels = new ViewModelReloadCollection<IPackageRepository>(addOnRepositoryProvider.LoadedRepositories.Select(repo => new AddOnChannelModel(repo)).ToList())
        {
            Dispatcher = currentDispatcherWrapper
        }.RegisterForFailureMessages(messenger)
         .RegisterForSuccessMessages(messenger, loadAddOnChannels, () => addOnRepositoryProvider.LoadedRepositories);
        
        // Entries are keyed by Id. The second lambda is true only for an Installation whose
        // Location equals that of the card model with the same Id, and First throws if no such
        // card exists.
        Installations = ViewModelReloadCollection<IInstallationInfo>.From(currentDispatcherWrapper, installationsViewModel.Installations.Select(vm => vm.Model), i => i.Id,
            existingItem => existingItem is Installation repoInstallation && ((InstallationCardModel)installationsViewModel.Installations.First(i => i.Model.Id == repoInstallation.Id).Model).Model.Location == repoInstallation.Location,
            value =>
            {
                // Only a card whose model has no Location may be deregistered or renamed. Other
                // values, including non-card ones, may not.
                var persistent = value is InstallationCardModel cardModel && cardModel.Model.Location == null;
                return new InstallationModel(value)
                {
                    CanDeregister = persistent,
                    CanRename = persistent
                };
            });

        Installations.ItemsChanged += ((ViewModelReloadCollection<IInstallationInfo>)Installations).RegisterForSuccessMessages(messenger, () => Installations.Items.ToList()).OnItemsChanged;
        Installations.ItemsChanged += ((ViewModelReloadCollection<IInstallationInfo>)Installations).RegisterForFailureMessages(messenger).OnItemsChanged;
        Installations.ItemsChanged += (_, _) =>
        {
            // Recomputed on every item change. A gateway entry counts only if its Version equals
            // GatewayVersionPath. The lowest AutoRepair value wins, and the result is null when
            // nothing matches.
            DefaultGateway = Installations.Items
                .Where(i => i.VersionTypeEnum == VersionType.GatewayInstallation && i.Version == settings.GatewayVersionPath)
                .OrderBy(i => i.AutoRepair)
                .FirstOrDefault();
            // RuntimeVersionPath is compared through ToString, so a null path matches only entries
            // whose Version is null.
            DefaultControl = Installations.Items
                .Where(i => i.VersionTypeEnum == VersionType.RuntimeInstallation && i.Version == settings.RuntimeVersionPath?.ToString())
                .OrderBy(i => i.AutoRepair)
                .FirstOrDefault();

            OnPropertyChanged(nameof(DefaultGateway));
            OnPropertyChanged(nameof(DefaultControl));
        };

        messenger.Register<RefreshMeMessage>(this, async (recipient, m) =>
        {
            switch (m.Topic)
            {
                case Topic.Progress:
                    Set(nameof(IsBusyOrNotElevated), ref isBusyOrNotElevated, m.IsActive, false);
                    break;

                case Topic.EditMode:
                    // Edit mode inverts the flag: while editing is active the page is not counted
                    // as busy.
                    Set(nameof(IsBusyOrNotElevated), ref isBusyOrNotElevated, !m.IsActive, false);
                    break;

                case Topic.RecentInstallationsClear:
                    // Reloads only once the clear has finished, that is when IsActive is false.
                    if(!m.IsActive)
                        await ((ViewModelReloadCollection<ISetupRepository>)SetupChannels).ReLoad();
                    break;
            }
        });

        messenger.Register<ResourceSearchCompletedMessage<ISetupRepository>>(this, (r, m) =>
        {
            // A name with no match leaves Result null despite the null-forgiving operator.
            m.Result = (((ViewModelCollection<ISetupRepository>)SetupChannels).Items
                /*ToList() repairs Linq issue*/
                .ToList()
                .FirstOrDefault(c => c.DisplayName == m.ResourceName ) as ISetupRepository)!;
        });
        messenger.Register<ResourceSearchCompletedMessage<IPackageRepository>>(this, (r, m) =>
        {
            m.Result = (((ViewModelCollection<IPackageRepository>)AddOnChannels).Items
                /*ToList() repairs Linq issue*/
                .ToList()
                .FirstOrDefault(c => c.DisplayName == m.ResourceName ) as IPackageRepository)!;
        });
    }

    public Task ActivateAsync(object? parameter)
    {
        // The defaults are recomputed only on ItemsChanged, so the values copied below come from
        // the last item change, not from this load.
        settingsProvider.Load("settings");

        // Fields are written directly, so the setting writers in the property setters do not run.
        selectedGateway = DefaultGateway;
        selectedControl = DefaultControl;

        CheckSettings();

        return Task.CompletedTask;
    }

    public void Standby()
    {

    }
}
