using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using ELREVIA.Installer.Abstractions;
using ELREVIA.Installer.Abstractions.Management;
using ELREVIA.Installer.LogicUtilities;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Views;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;

using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class InstallationDetailViewModel : ViewModelBase, IInstallationDetailViewModel, IActivatable
    {
        public IViewModelCollection<ISetupRepository> SetupChannels { get; }
        public IViewModelCollection<IPackageRepository> AddOnChannels { get; }

        public AddOnCollection InstalledAddOns { get; }
        public AddOnCollection AvailableAddOns { get; }
        public AddOnCollection AvailableUpdates { get; }
        public ELREVIA.Installer.Models.Installation Installation { get; }
        public SemanticVersion InstallerVersion { get; }

        public string SearchText { get; set; } = string.Empty;

        public ICommand BrowseCommand { get; }
        public ICommand InstallAddOnFromFileCommand { get; }
        public ICommand ExportAddOnConfigurationCommand { get; }
        public ICommand ImportAddOnConfigurationCommand { get; }
        public ICommand SearchCommand { get; }
        public IAsyncCommand InstallAddOnsCommand { get; }
        public ICommand UnselectAddOnsCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand SelectAllUpdatesCommand { get; }
        public IAsyncCommand InstallUpdatesCommand { get; }

        private readonly ILRUCache<ArtifactId<PackageKey, SemanticVersion>, PackageDownload> _downloadCache;

        public InstallationDetailViewModel(ISettingsProvider settingsProvider, IPackageDBContext packageDBContext, ISetupRepositoryProvider setupRepositories,
            IPackageRepositoryProvider addOnRepositories, IInstallationImportExport importExport, IInstallationTaskProvider installationTaskProvider,
            IDialogService dialogService, IDispatcher dispatcher, ITime time, IShellService shellService, ILocalPackageHandler localPackageHandler,
            IMessenger messenger, IPackageManagerSelfUpdater selfUpdater)
        {
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
            _packageDBContext = packageDBContext ?? throw new ArgumentNullException(nameof(packageDBContext));
            _installationTaskProvider = installationTaskProvider ?? throw new ArgumentNullException(nameof(installationTaskProvider));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _time = time ?? throw new ArgumentNullException(nameof(time));
            _shellService = shellService ?? throw new ArgumentNullException(nameof(shellService));
            _localPackageHandler = localPackageHandler ?? throw new ArgumentNullException(nameof(localPackageHandler));
            _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
            _selfUpdater = selfUpdater ?? throw new ArgumentNullException(nameof(selfUpdater));

            SetupChannels = new ViewModelCollection<ISetupRepository>(setupRepositories.Repositories, repository => repository.Metadata.Channel);
            AddOnChannels = new ViewModelCollection<IPackageRepository>(addOnRepositories.Repositories, repository => repository.Metadata.Channel);

            InstalledAddOns = new AddOnCollection(time);
            AvailableAddOns = new AddOnCollection(time);
            AvailableUpdates = new AddOnCollection(time);
            // Reads the settings synchronously by blocking on the task. Later selection changes
            // are copied into this same instance by ActivateAsync through Update, so bindings to
            // Installation keep working.
            Installation = settingsProvider.GetSettingsAsync().Result.LastSelectedInstallation;
            InstallerVersion = new SemanticVersion(shellService.AssemblyInformation.Version);

            BrowseCommand = new RelayCommand(Browse);
            InstallAddOnFromFileCommand = new RelayCommand(InstallAddOnFromFile);
            ExportAddOnConfigurationCommand = new RelayCommand(ExportAddOnConfiguration);
            ImportAddOnConfigurationCommand = new RelayCommand(ImportAddOnConfiguration);
            SearchCommand = new RelayCommand(Search);
            InstallAddOnsCommand = new AsyncCommand(InstallAddOns);
            UnselectAddOnsCommand = new RelayCommand(UnselectAddOns);
            CheckForUpdatesCommand = new RelayCommand(CheckForUpdates);
            SelectAllUpdatesCommand = new RelayCommand(SelectAllUpdates);
            InstallUpdatesCommand = new AsyncCommand(InstallUpdates);

            // Keeps at most 10 package downloads, keyed by package key and version.
            _downloadCache = new LRUCache<ArtifactId<PackageKey, SemanticVersion>, PackageDownload>(10);

            // Forwards IsFiltered as a change of AvailableAddOns itself, so bindings on the
            // collection are evaluated again.
            AvailableAddOns.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(AvailableAddOns.IsFiltered))
                {
                    OnPropertyChanged(nameof(AvailableAddOns));
                }
            };

            messenger.Register<CheckForUpdatesMessage>(this, (r, m) => CheckForUpdates());

            AddOnChannels.WhenAdding(AddOnChannel_Adding);
            AddOnChannels.WhenAdded(AddOnChannel_Added);
            AddOnChannels.WhenRemoved(AddOnChannel_Removed);

            Messenger.Register<InstallationDetailViewModel, PropertyChangedMessage<IPackageRepository>>(this, AddOnChannel_PropertyChanged);
        }

        public async Task ActivateAsync(object parameter)
        {
            var installation = (await _settingsProvider.GetSettingsAsync().ConfigureAwait(true)).LastSelectedInstallation;
            // Reloads only when there is no installation yet, or when the selected installation's
            // Path or PackageRepositoryPath differs from the current one. A null selection, or one
            // without a package repository path, ends activation before any index is loaded.
            if (Installation is null ||
                (installation is not null && (Installation.Path != installation.Path || Installation.PackageRepositoryPath != installation.PackageRepositoryPath)))
            {
                if (installation is null ||
                    installation.PackageRepositoryPath is null)
                {
                    return;
                }

                Installation!.Update(installation);
            }

            // Disposes the handler before the three indexes are added again, so indexes from an
            // earlier activation are not kept next to the new ones. Standby does the same.
            _localPackageHandler.Dispose();

            // Loads three indexes in turn: the installation's local repository, then the host's
            // device repository, then the host's add-on repository.
            _localPackageHandler.ExtractOrLoadAndAddPackageIndex(new FileInfo(Installation!.LocalRepositoryPackageIndexPath), new DirectoryInfo(Installation!.LocalRepositoryPath));
            _localPackageHandler.ExtractOrLoadAndAddPackageIndex(new FileInfo(Installation!.Host.DeviceRepositoryPackageIndexPath), new DirectoryInfo(Installation!.Host.DeviceRepositoryPath));
            _localPackageHandler.ExtractOrLoadAndAddPackageIndex(new FileInfo(Installation!.Host.AddOnRepositoryPackageIndexPath), new DirectoryInfo(Installation!.Host.AddOnRepositoryPath));

            // Not awaited. It runs alongside the steps below, fills AvailableUpdates and caches
            // the available package manager version used by IsPackageManagerUpdateValid.
            CheckPackageManagerAvailability();

            UpdateInstalledAddOns();

            async void UpdateAddOnChannelsAvailability(IEnumerable<IPackageRepository> addOnChannels)
            {
                var enableAddOnChannels = await IsAnyChannelEnabled(addOnChannels, _enableAllAddOnChannels).ConfigureAwait(true);
                (SearchCommand as IRelayCommand)?.NotifyCanExecuteChanged();

                InstallAddOnsCommand.NotifyCanExecuteChanged();

                if (enableAddOnChannels is true)
                {
                    async void OnCatched(Exception ex)
                    {
                        // After a failed search, the update check is still started so that updates
                        // can be found even when the search failed.
                        await _dialogService.ShowMessageDialogAsync("Search Error", $"An error has occurred while searching the Elrevia Repository.\nEither there are not packages available for your current installation or the repository is offline.\nPlease try again later.\n\nException: {ex.Message}", MessageDialogType.Caution).ConfigureAwait(true);
                        CheckForUpdates();
                    }

                    void OnFinally()
                    {
                        // Set whether the search succeeds or fails, once it has finished.
                        _autoCheckForUpdatesTriggered = true;
                    }

                    await SearchAddOnsAsync(addOnChannels, onCatched: OnCatched, onFinally: OnFinally).ConfigureAwait(true);
                }
                else
                {
                    AvailableAddOns.Reset();
                    _autoCheckForUpdatesTriggered = true;
                }
            }

            // Cleared before the two availability checks below run. The local function reads the
            // field when it is called, so those checks receive false.
            _enableAllAddOnChannels = false;

            async void UpdateSetupChannelsAvailability(IEnumerable<ISetupRepository> setupChannels) =>
                await IsAnyChannelEnabled(setupChannels, _enableAllSetupChannels).ConfigureAwait(true);

            // Only effectively enabled channels are passed on. If none are enabled,
            // IsAnyChannelEnabled gets an empty array rather than a ViewModelCollection. It then
            // skips the "missing channel" dialog and shows the "no channel enabled" dialog with a
            // count of 0.
            var addOnChannels = AddOnChannels.Where(channel => channel.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey)).ToArray();
            var setupChannels = SetupChannels.Where(channel => channel.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey)).ToArray();

            // Both calls are async void and run fire-and-forget. Their exceptions and completion
            // cannot be observed here.
            UpdateAddOnChannelsAvailability(addOnChannels);
            UpdateSetupChannelsAvailability(setupChannels);
        }

        public void Standby()
        {
            _localPackageHandler.Dispose();
        }

        private void AddOnChannel_Adding(object recipient, AddingEventArgs<IPackageRepository> e)
        {
            // A repository being added again first has its pending search cancelled and
            // unregistered. Otherwise searchCore would register a second token source under the
            // same repository.
            var cts = _pendingSearches.GetValueOrDefault(e.Value);
            if (cts is null)
            {
                return;
            }

            cts.Cancel();
            cts.Dispose();
            _pendingSearches.Remove(e.Value);
        }

        private void AddOnChannel_Added(object recipient, AddedEventArgs<IPackageRepository> e)
        {
        }

        /// <summary>
        /// Removes every available add-on that came from the removed channel.
        /// </summary>
        private void AddOnChannel_Removed(object recipient, RemovedEventArgs<IPackageRepository> e) =>
            AvailableAddOns.RemoveFromChannel(e.Value.Metadata.Channel);

        private async void AddOnChannel_PropertyChanged(InstallationDetailViewModel recipient, PropertyChangedMessage<IPackageRepository> message)
        {
            if (message.PropertyName != nameof(IPackageRepository.IsEnabled))
            {
                return;
            }

            (SearchCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            (CheckForUpdatesCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            InstallAddOnsCommand.NotifyCanExecuteChanged();
            InstallUpdatesCommand.NotifyCanExecuteChanged();

            // Re-enabling a channel searches only that channel and then checks only that channel
            // for updates.
            if (message.NewValue.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey) is true)
            {
                async void OnCatched(Exception ex)
                {
                    const string query = "An error has occurred while searching the Elrevia Repository.\nEither there are not packages available for your current installation or the repository is offline.\nPlease try again later.";

                    await _dialogService.ShowMessageDialogAsync("Search Error", $"{query}\n\nException: {ex.Message}", MessageDialogType.Caution).ConfigureAwait(true);
                }

                // Search the channel of the enabled repository
                await SearchAddOnsAsync(new[] { message.NewValue }, onCatched: OnCatched).ConfigureAwait(true);

                CheckForUpdates(new[] { message.NewValue });
            }
            else
            {
                foreach (var addOn in AddOns)
                {
                    // Compares ordinally with the add-on's source, so channel names that differ
                    // only in case are treated as different channels.
                    if (!message.NewValue.Metadata.Channel.Equals(addOn.Package.Metadata.Source, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Clears the package reference first; RemoveIfDisposable then decides whether
                    // the entry can leave the available list.
                    addOn.SetPackageReference(PackageReference.Null);

                    AvailableAddOns.RemoveIfDisposable(addOn);
                }
            }
        }

        private async void ExecuteScanLocalFile(FileInfo file)
        {
            var scanTask = ObservableTask.Create(() => ScanFileAsync(file));

            LocalRepositoryScanDialog.Container.Instance.Update(scanTask, file.FullName);

            LocalRepositoryScanDialog.Container.Instance.ShowDialog();

            // Waits for the scan result, then closes the scan dialog before any message is shown.
            var packages = await scanTask.TaskObject!.ConfigureAwait(true);

            LocalRepositoryScanDialog.Container.Instance.Close();

            if (packages is null || packages.Count == 0)
            {
                async Task MessageBoxAction() => await _dialogService.ShowMessageDialogAsync("Local Repository", $"The file '{file.FullName}' does not contain any supported Add-Ons", MessageDialogType.Information).ConfigureAwait(true);

                // Necessary as the scan dialog does not seem to have been closed properly yet
                await _dispatcher.InvokeAsync(async () => await MessageBoxAction().ConfigureAwait(true), DispatcherPriority.ApplicationIdle).ConfigureAwait(true);

                // A file with no supported add-ons is removed from the local package handler, so
                // it does not stay registered.
                _localPackageHandler.Remove(file.FullName);

                return;
            }

            async Task InstallResultMessageAction(string message) => await _dialogService.ShowMessageDialogAsync(Installer_Strings.Local_Repository.Caption, message, MessageDialogType.Information).ConfigureAwait(true);

            await InstallPackagesAsync(packages).ConfigureAwait(true);

            // Necessary as the scan dialog does not seem to have been closed properly yet
            await _dispatcher.InvokeAsync(async () => await InstallResultMessageAction(Installer_Strings.Local_Repository.SuccessfullyLoadedPackages(packages)).ConfigureAwait(true), DispatcherPriority.ApplicationIdle).ConfigureAwait(true);
        }

        public Task InstallPackagesAsync(IList<PackageInfo> packages) => InstallPackagesAsync(packages, false);

        private async Task InstallPackagesAsync(IList<PackageInfo> packages, bool resetLocalPackageHandler)
        {
            // Returns without refreshing when task creation was declined: either a self-update
            // download was chosen or the setup installation did not go ahead.
            if (!await CreateInstallationTaskAsync(packages).ConfigureAwait(true))
            {
                return;
            }

            if (resetLocalPackageHandler)
            {
                _localPackageHandler.Dispose();
                _localPackageHandler.ExtractAndAddPackageIndex(new FileInfo(Installation.LocalRepositoryPackageIndexPath), new DirectoryInfo(Installation.LocalRepositoryPath));
            }

            UpdateInstalledAddOns();
        }

        public void UpdateInstalledAddOns()
        {
            InstalledAddOns.Reset();

            // Blocks on the fetch and then rebuilds the installed list from scratch.
            foreach (var package in _installationManager.FetchWithSameIdUpdate().Result!)
            {
                InstalledAddOns.AddOrAppendLast(new InstalledAddOnDetailViewModel(package, new RelayCommand(PackageSelectionChanged), PackageActionSelectionChanged, _time));
            }

            // The selector passed here throws if the package manager is not among the installed
            // add-ons when the notifier invokes it.
            _installerAddOnUpdateNotifier.HasInstallerUpdate(() => AddOnIdentity.FromInstalledAddOns(InstalledAddOns).First(x => x.PackageKey == PackageKeys.ElreviaPackageManager));
        }

        private async Task<bool> CreateInstallationTaskAsync(IList<PackageInfo> packages, CancellationToken ct = default)
        {
            // Only the first package is checked for a package manager self-update, so the list
            // must not be empty.
            if (!await IsPackageManagerUpdateValid(packages[0]).ConfigureAwait(true))
            {
                return false;
            }

            if (!await _setupInstaller.InstallSetupIfNecessaryAsync(_shellService, Installation).ConfigureAwait(true))
            {
                return false;
            }

            // Cancellation is checked only after both dialogs, just before the task is created.
            ct.ThrowIfCancellationRequested();

            _installationManager.CreateInstallationTask(packages);

            return true;
        }

        private async Task SearchAddOnsAsync(IEnumerable<IPackageRepository> channels, CancellationToken ct = default, Action<Exception>? onCatched = null, Action? onFinally = null)
        {
            AvailableAddOns.BeginLoad();

            async Task<bool> searchCore(IPackageRepository packageRepository)
            {
                // Searches one channel for add-ons matching the trimmed search text. The filters
                // are: add-on content type only, libraries excluded, and installed state left open
                // (null).
                var criteria = new[]
                {
                    PackageSearchCriteria.CreateByKeyword(SearchText.Trim()),
                    PackageSearchCriteria.CreateFromSources(new [] { packageRepository.Metadata.Channel }, true),
                    new PackageSearchCriteria.IsInstalled(null),
                    PackageSearchCriteria.CreateContentTypeInclusionFilter(ContentType.ElreviaAddOn.Name),
                    PackageSearchCriteria.CreateLibraryCategoryExclusion()
                };

                var cts = new CancellationTokenSource();

                // Registered so that AddOnChannel_Adding can cancel this search. It is always
                // unregistered in the finally block of the loop below.
                _pendingSearches.Add(packageRepository, cts);

                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);

                // Takes only the first page, starting at 0 with at most 15 packages.
                var searchResult = await packageRepository.SearchAsync(criteria, 0, 15, linkedCts.Token).ConfigureAwait(true);

                var packageKeyToAdd = new List<AddOnDetailViewModel>();
                foreach (var item in searchResult.Packages)
                {
                    var key = item.Key;

                    // Reuses an existing view model with the same key so that its selection and
                    // state survive a new search.
                    packageKeyToAdd.Add(AvailableAddOns.FirstOrDefault(p => p.PackageKey == key)
                        ?? new AddOnDetailViewModel(new PackageReference(key, packageRepository.Metadata), _packageResolver, _packageDBContext,
                            _installationManager, _installationTaskProvider, _dialogService, _dispatcher, _localPackageHandler, _installerAddOnUpdateNotifier, _time,
                            AddOnActionSelectionChanged));
                }

                AvailableAddOns.AddOrUpdate(packageRepository, packageKeyToAdd);

                return searchResult.Packages.Any();
            }

            var haveSearchResult = false;
            foreach (var packageRepository in channels)
            {
                try
                {
                    // Aggregate until we got a valid result
                    haveSearchResult = haveSearchResult || await searchCore(packageRepository).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // Cancellations are ignored and the loop moves on to the next channel. Any
                    // other error ends the load without a result, is reported, and stops the loop.
                    // After the break, EndLoad() and onFinally below still run.
                    if (ex is not (OperationCanceledException or TaskCanceledException))
                    {
                        AvailableAddOns.EndLoad(null);

                        onCatched?.Invoke(ex);

                        break;
                    }
                }
                finally
                {
                    _pendingSearches.Remove(packageRepository);
                }
            }

            AvailableAddOns.EndLoad();
                
            onFinally?.Invoke();
        }

        /// <summary>
        /// Looks at each repository's highest versions but keeps only the package manager entry per
        /// channel. Returns false on the first error that is not a cancellation, after reporting
        /// it.
        /// </summary>
        private async Task<bool> CheckForUpdatesAsync(IEnumerable<IPackageRepository>? packageRepositories, CancellationToken ct)
        {
            AvailableUpdates.BeginLoad();
            AvailableAddOns.BeginLoad();

            HashSet<PackageKey>? keys = null;

            // A null argument means all add-on channels.
            var repositories = new ViewModelCollection<IPackageRepository>(packageRepositories ?? AddOnChannels);

            async Task<(ArtifactId<PackageKey, SemanticVersion> Id, string Channel)> updateCore(IPackageRepository packageRepository)
            {
                // Resumes off the UI thread inside this helper. The caller awaits with
                // ConfigureAwait(true), so collection updates happen back on the captured context.
                var packageContent = await packageRepository.ListHighestVersionsAsync(ct).ConfigureAwait(false);

                var id = packageContent.Packages.Select(p => new ArtifactId<PackageKey, SemanticVersion>(p.Key, p.SemanticVersion))
                    .FirstOrDefault(p => p.ArtifactKey == PackageKeys.ElreviaPackageManager);

                return (id, packageRepository.Metadata.Channel);
            }

            foreach (var repository in repositories)
            {
                try
                {
                    var (id, channel) = await updateCore(repository).ConfigureAwait(true);

                    // Clears the available add-ons of this channel once it has answered.
                    AvailableAddOns.RemoveAll(_ => _.Package.Metadata.Source == channel);

                    // A default id means this channel does not list the package manager, so
                    // nothing is added to the updates.
                    if (id.IsWrappedDefault())
                    {
                        continue;
                    }

                    // Reuses an existing update entry for the same key instead of adding a
                    // duplicate.
                    var addOn = AvailableUpdates.FirstOrDefault(_ => _.PackageKey == id.ArtifactKey)
                        ?? new AddOnDetailViewModel(new PackageReference(ArtifactId.Create(id.ArtifactKey, PackageAttributes.Empty), repository.Metadata), _packageResolver, _packageDBContext, _installationManager, _installationTaskProvider, _dialogService, _dispatcher, _localPackageHandler, _installerAddOnUpdateNotifier, _time, AddOnActionSelectionChanged, AddOnSelectionChanged);

                    AvailableUpdates.AddOrUpdate(repository, addOn);
                }
                catch (Exception ex)
                {
                    if (ex is not (OperationCanceledException or TaskCanceledException))
                    {
                        AvailableAddOns.EndLoad(null);
                        AvailableUpdates.EndLoad(null);

                        await _dialogService.ShowMessageDialogAsync("Search Error", "An error has occurred while searching the Elrevia Repository.\nEither there are not packages available for your current installation or the repository is offline.\nPlease try again later." + "\n\nException: " + ex.Message, MessageDialogType.Caution).ConfigureAwait(true);

                        return false;
                    }
                }
            }

            AvailableAddOns.EndLoad();
            AvailableUpdates.EndLoad();

            return true;
        }

        private void Browse()
        {
            var dialog = new OpenFileDialog()
            {
                InitialDirectory = @"C:\Program Files\ELREVIA",
                Title = "Select ELREVIA Installation Directory",
                ValidateNames = false,
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = "Select Folder",
                Multiselect = false
            };

            var result = dialog.ShowDialog();

            if (result is not true)
            {
                return;
            }

            // Folder selection through a file dialog: the name check and file-existence check are
            // turned off and a placeholder file name is preset, so the directory of the returned
            // path is taken as the chosen folder.
            var path = new FileInfo(dialog.FileName).DirectoryName;

            Installation.Path = path;
        }

        private async Task<bool> IsPackageManagerUpdateValid(PackageInfo package)
        {
            // Matches by key name string. Any other package passes without a version check.
            if (package.Key.Name != "Elrevia.Package.Manager")
            {
                return true;
            }

            // Throws if no add-on channel has the package's source as its channel name.
            var channel = AddOnChannels.First(x => x.Metadata.Channel == package.Source);

            var availablePackageManagerVersion = await GetAvailablePackageMangerVersion(channel).ConfigureAwait(true);

            // The parse result is ignored. If the assembly version does not parse, the installed
            // version is the default value, which the comparison below then uses.
            _ = SemanticVersion.TryParse(_shellService.AssemblyInformation.Version, out var installedPackageManagerVersion);

            var updateAvailable = availablePackageManagerVersion > installedPackageManagerVersion;

            if (updateAvailable)
            {
                var selfUpdate = await ShowPackageManagerUpdateMessageAsync(installedPackageManagerVersion); ;

                if (selfUpdate)
                {
                    var url = _selfUpdater.FetchAssetDownloadUrl(availablePackageManagerVersion);

                    _selfUpdater.DownloadNewVersion(url);

                    // After starting the download of the new version, the installation is not
                    // continued.
                    return false;
                }
            }

            return true;
        }

        private async Task<SemanticVersion> GetAvailablePackageMangerVersion(IPackageRepository channel)
        {
            // Cached after the first successful availability check, so later checks reuse the
            // version without querying again.
            if (_availablePackageManagerVersion is not null)
            {
                return _availablePackageManagerVersion;
            }

            // If the check fails, the cache stays null and null is returned.
            await CheckPackageManagerAvailability();

            return _availablePackageManagerVersion!;
        }

        private async Task<bool> ShowPackageManagerUpdateMessageAsync(SemanticVersion installedPackageManagerVersion)
        {
            const string message = @"An update of the ELREVIA Package Manager is available.

Download new version?";

            var result = await _dialogService.ShowMessageDialogAsync("ELREVIA Package Manager Update", message, MessageDialogType.Question, MessageDialogButton.YesNo).ConfigureAwait(true);

            return result.HasFlag(MessageDialogResult.Yes);
        }

        private async Task<bool> CheckPackageManagerAvailability()
        {
            var checkForUpdatesSucceeded = await CheckForUpdatesAsync(AddOnChannels, default).ConfigureAwait(true);

            if (checkForUpdatesSucceeded is not true)
            {
                return false;
            }

            // Reached only after a successful check. Still throws if no channel listed the package
            // manager.
            var available = AvailableUpdates.First(x => x.PackageKey == PackageKeys.ElreviaPackageManager);

            _availablePackageManagerVersion = SemanticVersion.Parse(available.Version);

            return true;
        }

        private async Task<bool> IsAnyChannelEnabled<TChannel>(IEnumerable<TChannel> channels, bool enableAll) where TChannel : IRepository, IViewModelWrapper
        {
            // The "missing channel" dialog is shown only for an empty ViewModelCollection. Other
            // empty sequences continue to the "not enabled" path.
            if (!channels.Any() && channels is ViewModelCollection<TChannel> collection)
            {
                await ShowNoChannelMessageAsync(collection.Inner).ConfigureAwait(true);

                return false;
            }

            if (channels.Any(channel => channel.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey) is true))
            {
                return true;
            }

            // With enableAll, every channel is switched on without asking and the check counts as
            // passed.
            if (enableAll)
            {
                foreach (var channel in channels)
                {
                    channel.SetValue(Metadata.Channel.IsEnabledKey, true);
                }

                return true;
            }

            await ShowNoChannelEnabledMessageAsync(channels.Count()).ConfigureAwait(true);

            return false;
        }

        private async Task ShowNoChannelMessageAsync(IEnumerable<IRepository> channels)
        {
            if (!_settingsProvider.GetSettingsAsync().Result.AllowAddOnChannelsChanges)
            {
                await _dialogService.ShowMessageDialogAsync("Missing Channel", Installer_Strings.Channel.NoChannelMessage, MessageDialogType.Warning).ConfigureAwait(true);

                return;
            }

            async Task internalAction(bool? setAsDefault)
            {
                // A null answer (Cancel) leads to the reset confirmation. Yes and No both add the
                // default channel. Only Yes stores it in the settings and clears the available
                // list.
                if (setAsDefault is null)
                {
                    await internalAction2().ConfigureAwait(true);

                    return;
                }

                var repository = _repositoryProvider.Add(new(new Uri(Installer_Strings.Channel.BelbemexUri), Installer_Strings.Channel.DefaultChannelName, DateTime.Now, DateTime.Now));

                if (setAsDefault is true)
                {
                    _settingsProvider.GetSettingsAsync().Result.AddOnChannelMetadata = repository.Metadata;

                    AvailableAddOns.Reset();
                }
            }

            async Task internalAction2()
            {
                const string message = "Reset all to default? (This will override all previously configured add-on channels)";

                var result = await _dialogService.ShowMessageDialogAsync("Reset", message, MessageDialogType.Warning, MessageDialogButton.YesNo).ConfigureAwait(true);

                // Only an explicit No aborts; any other answer resets to the default channels.
                if (result.HasFlag(MessageDialogResult.No))
                {
                    return;
                }

                await ResetToDefaultChannelsAsync().ConfigureAwait(true);
            }

            const string message = @"There is no AddOn channel available.

'Yes' will add a new channel and activate it in your settings.
'No' will set add a new channel but don't activate it in your settings.
'Cancel' will reset everything to default.";

            await _dialogService.ShowMessageDialogAsync("Missing Channel", message, MessageDialogType.Question, MessageDialogButton.YesNoCancel, internalAction).ConfigureAwait(true);
        }
        private async Task ShowNoChannelEnabledMessageAsync(int channelCount)
        {
            if (!_settingsProvider.GetSettingsAsync().Result.AllowAddOnChannelsChanges)
            {
                await _dialogService.ShowMessageDialogAsync("Inactive Channel", Installer_Strings.Channel.NoChannelEnabledMessage, MessageDialogType.Warning).ConfigureAwait(true);

                return;
            }

            async Task internalAction(bool? setEnabled)
            {
                // Only an explicit false returns. A null answer goes on like Yes.
                if (setEnabled == false)
                {
                    return;
                }

                // With one channel, it is enabled and stored in the settings. With several, the
                // flag asks the next availability check to enable all of them. With none, an error
                // is shown.
                if (channelCount == 1)
                {
                    var metadata = AddOnChannels.Single().Metadata;

                    metadata.SetValue(Metadata.Channel.IsEnabledKey, true);

                    _settingsProvider.GetSettingsAsync().Result.AddOnChannelMetadata = metadata;
                }
                else if (channelCount > 1)
                {
                    _enableAllAddOnChannels = true;
                }
                else
                {
                    await _dialogService.ShowMessageDialogAsync("System Error", "Unknown error: Result was 'Yes' but there are '0' AddOn channels", MessageDialogType.Error).ConfigureAwait(true);
                }
            }

            const string message = @"There is no AddOn channel activated.

Do you want to activate all AddOn channels?

'No' will allow you to set up a new channel.";

            await _dialogService.ShowMessageDialogAsync("Inactive channel", message, MessageDialogType.Question, MessageDialogButton.YesNo, internalAction).ConfigureAwait(true);
        }
    }
}
