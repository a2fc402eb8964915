/*
 * Drives the navigation bar. Its commands move the navigator between the installations, settings
 * and new-installation pages, and it looks for a newer setup of the installed product. The update
 * check runs once from the constructor and again on each CheckForUpdatesCommand. It connects to
 * the setup repository for the channel, collects setups of the same variant and product, and
 * publishes the highest newer version in AvailableUpdate. Failures are only logged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ELREVIA.Installer.WPF.Properties;
using ELREVIA.Installer.WPF.Services;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using static ELREVIA.Installer.Utilities.SystemAPI;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class NavBarViewModel : ViewModelBase
    {
        public ICommand NavigateToInstallationsCommand { get; }
        public ICommand NavigateToSettingsCommand { get; }
        public ICommand AddInstallationCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public bool ServicesOk => _serviceConfiguration.IsReady;

        public string CurrentPageTitle => _navigator.CurrentPageKey ?? "";
        /// <summary>
        /// More than one history entry means there is a page to go back to.
        /// </summary>
        public bool AllowBrowseBack => _navigator.History().Count > 1;

        public ArtifactId<SetupKey, SetupVersion> AvailableUpdate { get => _availableUpdate; private set => SetProperty(ref _availableUpdate, value); }


        public NavBarViewModel(IServiceConfiguration serviceConfiguration, INavigator navigator, ISettingsProvider settingsProvider,
            ISetupRepositoryProvider setupRepositoryProvider, IInstallationTarget installationTarget, ILogger<NavBarViewModel> logger, ITime time, IMessenger messenger)
        {
            _serviceConfiguration = serviceConfiguration;
            _navigator = navigator;

            _settingsProvider = settingsProvider;
            _installationTarget = installationTarget;
            _setupRepositoryProvider = setupRepositoryProvider;
            _time = time;
            _logger = logger;

            NavigateToInstallationsCommand =
                new RelayCommand(() => _navigator.NavigateTo(Navigation.Installations));
            NavigateToSettingsCommand =
                new RelayCommand(() => _navigator.NavigateTo(Navigation.Settings));
            AddInstallationCommand =
                new RelayCommand(() => _navigator.NavigateTo(Navigation.NewInstallation));
            CheckForUpdatesCommand =
                new RelayCommand(CheckForUpdates);

            // Fire and forget: the constructor returns before the repository answers, and
            // AvailableUpdate changes later through SetProperty.
            CheckForUpdates();
        }

        private async void CheckForUpdates()
        {
            try
            {
                // The check runs only when both settings parse to non-null values and a channel is
                // set. Otherwise it logs the settings and the first configured service, then
                // stops.
                if (EqualElreviaSetup.TryParse(_settingsProvider.InstallationName) is { } setup &&
                    VersionChecked.TryParse(_settingsProvider.ValreFenVersion) is { } version &&
                    !string.IsNullOrEmpty(Channel))
                {
                    // The time limit reaches the repository only through this token; its length,
                    // in milliseconds, comes from the application settings.
                    CancellationToken ct =
                        new CancellationTokenSource(TimeSpan.FromMilliseconds(Settings.Default.SetupRepositoryTimeoutMs))
                            .Token;

                    var provider = _setupRepositoryProvider;
                    var channel = Channel;

                    _logger.LogDebug("Connecting to setup repository...");
                    var repository = await provider.CreateConnectedRepositoryFor(channel, ct);
                    _logger.LogDebug("Connected to setup repository.");

                    _logger.LogDebug("Getting latest setup...");
                    // Product names are compared after removing " Professional Edition". So for an
                    // installed setup named "X Professional Edition", a key named "X" with the
                    // same variant counts as the same product.
                    var sameProductSetups = repository.Setups.Values.Select(x => x.Key).Where(x =>
                        x.Variant == setup.Variant && GetElreviaProductName(x) == GetElreviaProductName(setup));
                    _logger.LogDebug("Getting latest setup done.");

                    static string? GetElreviaProductName(SetupKey key)
#pragma warning disable CS0618 // Type or member is obsolete
                        => key.ProductName.Replace(" Professional Edition", "");
#pragma warning restore CS0618 // Type or member is obsolete

                    _logger.LogDebug("Loading ValreFen versions...");
                    // Keeps only versions strictly newer than the installed one; an equal version
                    // is not an update.
                    var versions = repository.Setups.Keys.Where(x => sameProductSetups.Contains(x.Key))
                        .Select(x => x.Version).Where(x => x > version);
                    _logger.LogDebug("Loading ValreFen versions done.");

                    // The highest remaining version wins. With none left, FirstOrDefault gives
                    // null and AvailableUpdate keeps its previous value.
                    var latest = versions.OrderByDescending(x => x, Deployment.Repository.Versioning.VersionComparer.Instance).FirstOrDefault();

                    if (latest is not null)
                    {
                        // The key takes the installed setup's variant and version string, a fixed
                        // product name and the current channel; only the version comes from the
                        // repository.
                        AvailableUpdate = new ArtifactId<SetupKey, SetupVersion>(new SetupKey(setup.Variant, setup.VersionString, "ELREVIA Control Win (x86)", Channel), new SetupVersion(latest.ToString()));
                    }
                }
                else
                {
                    _logger.LogInformation($"CheckForUpdates cancelled. Missing one of EqualElreviaSetup, parsed version, or channel. {_settingsProvider.ToString()} {_serviceConfiguration.Services.First()}");
                }
            }
            catch (TimeoutException)
            {
                // A timeout is logged as information and other failures as errors. Neither reaches
                // the caller, which matters because the method is async void.
                _logger.LogInformation("Update check timed out.");
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
            }
        }

        private readonly IServiceConfiguration _serviceConfiguration;
        private readonly INavigator _navigator;

        private readonly ILogger _logger;
        private ArtifactId<SetupKey, SetupVersion> _availableUpdate = null!;
        private readonly ITime _time;
        private readonly ISettingsProvider _settingsProvider;
        private readonly IInstallationTarget _installationTarget;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
    }
}
