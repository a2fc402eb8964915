/*
 * Backs one installation card, offering commands to start, change, repair, uninstall, install a
 * setup update and open. While it is being built, the constructor checks for a setup update and,
 * if the installation has a channel, takes the newest matching setup from the repository. The
 * change and uninstall commands navigate to their pages. The repair command records the running
 * operation and then sends a repair message. OpenCommand sends its parameter's project string to
 * either repair or uninstall, depending on how that string ends. Cleanup removes the card's
 * messenger registrations.
 */
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.Interfaces;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using Deployment.Repository.Versioning;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository.Package.Metadata;
using System.Linq;


namespace ELREVIA.Installer.WPF.ViewModels;

public sealed partial class InstallationCardViewModel : ViewModelBase, IInstallationCardViewModel
{
    public IAsyncCommand<Installation> StartCommand { get; }
    public IAsyncCommand<Installation> ChangeCommand { get; }
    public IAsyncCommand<Installation> RepairCommand { get; }
    public IAsyncCommand<Installation> UninstallCommand { get; }
    public IAsyncCommand<ArtifactId<SetupKey, SetupVersion>> InstallUpdateCommand { get; }
    public IAsyncCommand<OpenCommandParameter> OpenCommand { get; }
    public Installation Installation { get; }
    public ArtifactId<SetupKey, SetupVersion>? SetupUpdate { get; }

    public ObservableTask? RunningTask
    {
        get => _opTask;
        set => SetProperty(ref _opTask, value);
    }

    /// <summary>
    /// Null while no outdated add-ons are known; otherwise the number of them.
    /// </summary>
    public int? PackageUpdateCount => _outdatedAddOns?.Count();


    public InstallationCardViewModel(Installation installation,
                       INavigator navigator,
                       IInstallationTarget installationTarget,
                       IPackageRepositoryProvider packageRepositoryProvider,
                       ISetupRepositoryProvider setupRepositoryProvider,
                       IDialogService dialogService,
                       IDispatcher dispatcher,
                       IMessenger messenger,
                       IPackageDBContext packageDBContext)
    {
        using var _ = _logger.MethodScope();

        _navigator = navigator;
        _installationTarget = installationTarget;
        _dispatcher = dispatcher;
        _messenger = messenger;
        _packageDBContext = packageDBContext;
        _packageRepositoryProvider = packageRepositoryProvider;
        _setupRepositoryProvider = setupRepositoryProvider;
        _dialogService = dialogService;

        Installation = installation;

        // Try to find a setup update
        if (installationTarget.CheckForUpdate(installation, out var setupMetadata) && installation.Channel is not null)
        {
            // Waits synchronously for the search and keeps the highest version found, or null when
            // the search returns nothing.
            SetupUpdate = _setupRepositoryProvider.GetArtifactsAsync(new SetupSearchCriteria((ProductId)setupMetadata.Product!, setupMetadata.Version!, installation.Channel), new())
                                                      .Result.OrderByDescending(id => id.ArtifactId.Version)
                                                      .FirstOrDefault()?.ArtifactId;
        }

        // Starting is passed straight to the installation target.
        StartCommand = AsyncCommand.Create<Installation>(_installationTarget.StartSetup);

        ChangeCommand = AsyncCommand.Create<Installation>(async inst =>
        {
            using var _ = _logger.MethodScope();
            await _navigator.NavigateChangeInstallation(inst!);
        });

        RepairCommand = AsyncCommand.Create<Installation>(async inst => {
            using var _ = _logger.MethodScope();

            // Sets the running task before the message is sent, so the card already shows the
            // operation when the repair begins.
            RunningTask = new ObservableTask { value = inst! };

            // Completes at once; the lambda has nothing else to await.
            await Task.CompletedTask;
            _messenger.Send(new RepairInstallationMessage());
        });

        UninstallCommand = AsyncCommand.Create<Installation>(async inst => {
            using var _ = _logger.MethodScope();
            await _navigator.NavigateUninstallDialog(inst!);
        });

        InstallUpdateCommand = AsyncCommand.Create<ArtifactId<SetupKey, SetupVersion>>(async id =>
        {
            using var _ = _logger.MethodScope();
            await InstallSetupUpdateAsync(id!);
        });

        OpenCommand = AsyncCommand.Create<OpenCommandParameter>(async p =>
        {
            using var _ = _logger.MethodScope();

            // A null parameter or project becomes an empty string, which leads to repair.
            var command = p?.Project ?? string.Empty;

            // A case-insensitive check for the suffix "remove". For example, "Setup.Remove"
            // triggers uninstall, while "Setup" or an empty string triggers repair.
            var confirmRemoval = command.EndsWith("remove", StringComparison.OrdinalIgnoreCase);
            if (confirmRemoval is false)
            {
                await RepairCommand.ExecuteAsync(this.Installation);
            }
            else
            {
                await UninstallCommand.ExecuteAsync(this.Installation);
            }
        });
    }


    public override void Cleanup()
    {
        using var _ = _logger.MethodScope();

        // Removes every messenger registration held by this card.
        _messenger.UnregisterAll(this);
    }
}
