/*
 * Drives the detail page for one installation: it lists the add-ons installed there, searches the
 * enabled add-on channels for add-ons to offer, and checks those channels for a newer
 * package-manager build. Activation picks the installation, rebuilds the installed list, and
 * starts channel checks that can prompt the user when no channel exists or none is enabled, then
 * searches the enabled ones. Each running search registers a cancellation source per channel in a
 * shared map, so a channel being added again cancels its search. Channel enable and disable
 * messages start a search for that channel or drop its results. Installing packages first compares
 * an offered package-manager version with the running one and can start a self-update instead of
 * the install plan.
 */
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

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Dialogs;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Properties;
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

using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class InstallationDetailViewModel : ViewModelBase, IInstallationDetailViewModel, IActivatable
    {
        /// <summary>
        /// Both are built in the constructor over the providers' loaded repositories with the
        /// dispatcher; the add, adding and remove hooks are attached only to AddOnChannels.
        /// </summary>
        public IViewModelCollection<ISetupRepository> SetupChannels { get; }
        public IViewModelCollection<IPackageRepository> AddOnChannels { get; }

        /// <summary>
        /// InstalledAddOns is rebuilt from scratch by UpdateInstalledAddOns, AvailableAddOns is
        /// filled per channel by SearchAddOnsAsync, and AvailableUpdates receives only
        /// package-manager entries from CheckForUpdatesAsync.
        /// </summary>
        public AddOnCollection InstalledAddOns { get; }
        public AddOnCollection AvailableAddOns { get; }
        public AddOnCollection AvailableUpdates { get; }
        /// <summary>
        /// Set by ActivateAsync and Browse; while it is null, activation stops early and the
        /// installed list stays empty.
        /// </summary>
        public ELREVIA.Installer.Models.Installation? Installation { get; private set; }
        public SemanticVersion InstallerVersion { get; }

        /// <summary>
        /// Trimmed before each search, so leading or trailing spaces never reach the repositories.
        /// </summary>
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

        /// <summary>
        /// Keyed by package key and version, holding at most ten downloads as set in the
        /// constructor.
        /// </summary>
        private readonly ILRUCache<ArtifactId<PackageKey, SemanticVersion>, PackageDownload> _downloadCache;

        /// <summary>
        /// Every dependency except addOnRepositories and importExport is checked for null;
        /// setupRepositories and addOnRepositories are read right away to build the channel
        /// collections.
        /// </summary>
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
            _repositoryProvider = addOnRepositories;
            _importExport = importExport;

            SetupChannels = new ViewModelCollection<ISetupRepository>(dispatcher, setupRepositories.LoadedRepositories);
            AddOnChannels = new ViewModelCollection<IPackageRepository>(dispatcher, addOnRepositories.LoadedRepositories);

            InstalledAddOns = new AddOnCollection();
            AvailableAddOns = new AddOnCollection();
            AvailableUpdates = new AddOnCollection();
            // Built from the shell's assembly version string, the same string
            // IsPackageManagerUpdateValid parses as the running version.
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

            _downloadCache = new LRUCache<ArtifactId<PackageKey, SemanticVersion>, PackageDownload>(10);

            // Forwards the collection's IsFiltered change as a change of the AvailableAddOns
            // property itself, so bindings to the whole collection re-evaluate when filtering
            // switches.
            AvailableAddOns.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(AvailableAddOns.IsFiltered))
                {
                    OnPropertyChanged(nameof(AvailableAddOns));
                }
            };

            // Any CheckForUpdatesMessage sent through this messenger runs the parameterless update
            // check on this page.
            messenger.Register<CheckForUpdatesMessage>(this, (r, m) => CheckForUpdates());

            AddOnChannels.WhenAdding(AddOnChannel_Adding);
            AddOnChannels.WhenAdded(AddOnChannel_Added);
            AddOnChannels.WhenRemoved(AddOnChannel_Removed);

            // Every repository property change broadcast arrives here; the handler ignores all but
            // the enabled flag.
            Messenger.Register<InstallationDetailViewModel, PropertyChangedMessage<IPackageRepository>>(this, AddOnChannel_PropertyChanged);
        }

        /// <summary>
        /// The method contains no await: each step after the null check is started without being
        /// awaited, so the returned task completes before the update check, the channel checks and
        /// the search finish.
        /// </summary>
        public async Task ActivateAsync(object parameter)
        {
            // The installation card opens this page with its installation, the view verb with a perspective
            // after it set the shared installation; otherwise the page keeps the installation shown last.
            Installation = parameter as ELREVIA.Installer.Models.Installation ?? App.Current.SharedInstallation ?? Installation;
            if (Installation is null)
            {
                return;
            }

            // Checks all add-on channels for the package-manager entry and caches its version for
            // later installs; while it runs it also removes each checked channel's entries from
            // AvailableAddOns.
            CheckPackageManagerAvailability();

            UpdateInstalledAddOns();

            async void UpdateAddOnChannelsAvailability(IEnumerable<IPackageRepository> addOnChannels)
            {
                // The enable-all flag is read as an argument before this await; when it is set and
                // no channel is enabled, IsAnyChannelEnabled enables every channel and returns
                // true, so the search below runs.
                var enableAddOnChannels = await IsAnyChannelEnabled(addOnChannels, _enableAllAddOnChannels).ConfigureAwait(true);
                (SearchCommand as IRelayCommand)?.NotifyCanExecuteChanged();

                InstallAddOnsCommand.RaiseCanExecuteChanged();

                if (enableAddOnChannels is true)
                {
                    // Runs as an Action callback from SearchAddOnsAsync, which does not wait for
                    // this dialog; after it closes, an update check runs.
                    async void OnCatched(Exception ex)
                    {
                        await _dialogService.ShowMessageDialogAsync("Search Error", $"An error has occurred while searching the Elrevia Repository.\nEither there are not packages available for your current installation or the repository is offline.\nPlease try again later.\n\nException: {ex.Message}", MessageDialogType.Caution).ConfigureAwait(true);
                        CheckForUpdates();
                    }

                    // Called by SearchAddOnsAsync after its loop, both when every channel was
                    // searched and when an error ended the loop early.
                    void OnFinally()
                    {
                        _autoCheckForUpdatesTriggered = true;
                    }

                    // The filter is applied after the enable check, so channels enabled by it in
                    // that call are searched too.
                    await SearchAddOnsAsync(addOnChannels.Where(channel => channel.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey)), onCatched: OnCatched, onFinally: OnFinally).ConfigureAwait(true);
                }
                else
                {
                    // With no enabled channel there is nothing to search, so stale results are
                    // cleared; the flag is still set so later steps see the automatic check as
                    // done.
                    AvailableAddOns.Clear();
                    _autoCheckForUpdatesTriggered = true;
                }
            }

            // The result is discarded; the call only matters for its dialogs and for enabling
            // channels.
            async void UpdateSetupChannelsAvailability(IEnumerable<ISetupRepository> setupChannels) =>
                await IsAnyChannelEnabled(setupChannels, _enableAllSetupChannels).ConfigureAwait(true);

            // All channels are passed on, so that IsAnyChannelEnabled sees the disabled ones too:
            // it counts them for the "no channel enabled" dialog and enables them all when that
            // dialog's Yes asked for it. The search then runs over the enabled channels only.
            var addOnChannels = AddOnChannels.ToArray();
            var setupChannels = SetupChannels.ToArray();

            // Both calls are async void and run fire-and-forget. Their exceptions and completion
            // cannot be observed here. Each reads the enable-all flag before its first await, so
            // the flag is cleared only after both calls.
            UpdateAddOnChannelsAvailability(addOnChannels);
            UpdateSetupChannelsAvailability(setupChannels);
            _enableAllAddOnChannels = false;
        }

        /// <summary>
        /// Leaving the page stops nothing here; searches and checks already started keep running.
        /// </summary>
        public void Standby()
        {
        }

        /// <summary>
        /// A channel coming in that still has a search registered gets that search cancelled and
        /// its source disposed and removed; the search's linked token then stops the repository
        /// call, and its own finally block removes the entry again without harm.
        /// </summary>
        private void AddOnChannel_Adding(object recipient, AddingEventArgs<IPackageRepository> e)
        {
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
        /// Drops every available add-on whose channel string equals the removed repository's
        /// channel.
        /// </summary>
        private void AddOnChannel_Removed(object recipient, RemovedEventArgs<IPackageRepository> e) =>
            AvailableAddOns.RemoveAll(a => a.Channel == e.Value.Metadata.Channel);

        /// <summary>
        /// An async void handler, so its exceptions reach no caller. Every toggle first refreshes
        /// the four commands' CanExecute state, because each of them depends on whether a channel
        /// is enabled.
        /// </summary>
        private async void AddOnChannel_PropertyChanged(InstallationDetailViewModel recipient, PropertyChangedMessage<IPackageRepository> message)
        {
            if (message.PropertyName != Metadata.Channel.IsEnabledKey)
            {
                return;
            }

            (SearchCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            (CheckForUpdatesCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            InstallAddOnsCommand.RaiseCanExecuteChanged();
            InstallUpdatesCommand.RaiseCanExecuteChanged();

            // Uses the effective enabled value, so a repository that inherits its enabled state is
            // handled the same as one set directly.
            if (message.NewValue.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey) is true)
            {
                async void OnCatched(Exception ex)
                {
                    const string searchErrorText = "An error has occurred while searching the Elrevia Repository.\nEither there are not packages available for your current installation or the repository is offline.\nPlease try again later.";

                    await _dialogService.ShowMessageDialogAsync("Search Error", $"{searchErrorText}\n\nException: {ex.Message}", MessageDialogType.Caution).ConfigureAwait(true);
                }

                // Search the channel of the enabled repository
                await SearchAddOnsAsync(new[] { message.NewValue }, onCatched: OnCatched).ConfigureAwait(true);

                // Runs only after this channel's search has finished, and only for the newly
                // enabled repository.
                CheckForUpdates(new[] { message.NewValue });
            }
            else
            {
                // Channel names are compared ordinally, so channels differing only in case are
                // treated as different.
                foreach (var addOn in AddOns)
                {
                    if (!message.NewValue.Metadata.Channel.Equals(addOn.Channel, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    AvailableAddOns.Remove(addOn);
                }
            }
        }

        /// <summary>
        /// Shows the scan dialog while the file is scanned, then installs what was found; a null or
        /// empty result only shows an information message and installs nothing.
        /// </summary>
        private async void ExecuteScanLocalFile(FileInfo file)
        {
            var scanTask = ObservableTask.Create(() => ScanFileAsync(file));

            LocalRepositoryScanDialog.Container.Instance.Update(scanTask, file.FullName);

            LocalRepositoryScanDialog.Container.Instance.ShowDialog();

            // The scan task is awaited only after the dialog call returns; the dialog is closed
            // once the packages are known.
            var packages = await scanTask.TaskObject!.ConfigureAwait(true);

            LocalRepositoryScanDialog.Container.Instance.Close();

            if (packages is null || packages.Count == 0)
            {
                async Task MessageBoxAction() => await _dialogService.ShowMessageDialogAsync("Local Repository", $"The file '{file.FullName}' does not contain any supported Add-Ons", MessageDialogType.Information).ConfigureAwait(true);

                // Necessary as the scan dialog does not seem to have been closed properly yet
                await await _dispatcher.InvokeAsync(MessageBoxAction).ConfigureAwait(true);

                return;
            }

            async Task InstallResultMessageAction(string message) => await _dialogService.ShowMessageDialogAsync(Installer_Strings.Local_Repository.Caption, message, MessageDialogType.Information).ConfigureAwait(true);

            await InstallPackagesAsync(packages).ConfigureAwait(true);

            // Necessary as the scan dialog does not seem to have been closed properly yet
            await await _dispatcher.InvokeAsync(() => InstallResultMessageAction(Installer_Strings.Local_Repository.SuccessfullyLoadedPackages(packages))).ConfigureAwait(true);
        }

        /// <summary>
        /// Public entry point; it always passes false for the flag.
        /// </summary>
        public Task InstallPackagesAsync(IList<PackageInfo> packages) => InstallPackagesAsync(packages, false);

        /// <summary>
        /// The installed list is refreshed only when the plan reports success; a declined or
        /// redirected install leaves it unchanged.
        /// </summary>
        private async Task InstallPackagesAsync(IList<PackageInfo> packages, bool resetLocalPackageHandler)
        {
            if (!await CreateInstallationTaskAsync(packages).ConfigureAwait(true))
            {
                return;
            }

            UpdateInstalledAddOns();
        }

        /// <summary>
        /// Clearing first means that a null Installation, or an installation without add-ons,
        /// leaves the list empty instead of stale.
        /// </summary>
        public void UpdateInstalledAddOns()
        {
            InstalledAddOns.Clear();

            // Rebuilds the installed list from scratch, from the installation's add-ons as the engine reads them now.
            var installation = Installation is null ? null : _installationTarget.GetInstallation(Installation.Id.Location).Value;
            foreach (var addOn in installation?.AddOns ?? [])
            {
                InstalledAddOns.Add(new AddOnDetailViewModel(addOn, installation!, this, _repositoryProvider, _packageDBContext, AddOnLogger, _dispatcher, _messenger));
            }
        }

        /// <summary>
        /// Only the first package is checked against the package-manager rule; an empty list fails
        /// at packages[0].
        /// </summary>
        private async Task<bool> CreateInstallationTaskAsync(IList<PackageInfo> packages, CancellationToken ct = default)
        {
            if (!await IsPackageManagerUpdateValid(packages[0]).ConfigureAwait(true))
            {
                return false;
            }

            // Cancellation is checked only after the dialog, just before the plan runs.
            ct.ThrowIfCancellationRequested();

            // The plan is titled with the installation name, or an empty string when there is
            // none.
            return await _messenger.RunPlanAsync(Installation?.Name ?? "", new InstallPackagesAction(Installation, packages.ToList())).ConfigureAwait(true);
        }

        /// <summary>
        /// Channels are searched one after another. A cancelled channel is skipped and the loop
        /// goes on; any other error ends the loading state with null, calls onCatched and stops the
        /// loop, leaving later channels unsearched.
        /// </summary>
        private async Task SearchAddOnsAsync(IEnumerable<IPackageRepository> channels, CancellationToken ct = default, Action<Exception>? onCatched = null, Action? onFinally = null)
        {
            AvailableAddOns.BeginLoad();

            async Task<bool> searchCore(IPackageRepository packageRepository)
            {
                // Searches one channel for add-ons matching the trimmed search text.

                var cts = new CancellationTokenSource();

                // Registering the source here is what lets AddOnChannel_Adding cancel this
                // channel's search; the finally block in the loop removes it again.
                _pendingSearches.Add(packageRepository, cts);

                // Either the caller's token or the per-channel source stops the repository call.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);

                var searchResult = await packageRepository.SearchAsync(SearchText.Trim(), 0, 15, linkedCts.Token).ConfigureAwait(true);

                var addOnsToAdd = new List<AddOnDetailViewModel>();
                foreach (var item in searchResult.Packages)
                {
                    var key = item.Key;

                    // An add-on already in the list is reused by key, so its existing view model
                    // is kept instead of a new one.
                    addOnsToAdd.Add(AvailableAddOns.FirstOrDefault(p => p.Key.Equals(key))
                        ?? NewAddOn(key, item.Version, packageRepository));
                }

                AvailableAddOns.AddOrUpdate(packageRepository, addOnsToAdd);

                return searchResult.Packages.Any();
            }

            var haveSearchResult = false;
            foreach (var packageRepository in channels)
            {
                try
                {
                    // Every channel is searched; the result tells whether any of them had packages.
                    haveSearchResult = await searchCore(packageRepository).ConfigureAwait(true) || haveSearchResult;
                }
                catch (Exception ex)
                {
                    // Cancellation exceptions are swallowed so one cancelled channel does not end
                    // the search of the others.
                    if (ex is not (OperationCanceledException or TaskCanceledException))
                    {
                        AvailableAddOns.EndLoad(null);

                        onCatched?.Invoke(ex);

                        break;
                    }
                }
                finally
                {
                    // Runs on success, cancellation and error alike, so no registration survives
                    // the search.
                    _pendingSearches.Remove(packageRepository);
                }
            }

            // Also reached after an error break, so the loading state is ended again without null
            // and onFinally still runs.
            AvailableAddOns.EndLoad();
                
            onFinally?.Invoke();
        }

        /// <summary>
        /// Returns false only on a non-cancellation error, after the error dialog; cancelled
        /// channels are skipped. With null repositories, every add-on channel is checked.
        /// </summary>
        private async Task<bool> CheckForUpdatesAsync(IEnumerable<IPackageRepository>? packageRepositories, CancellationToken ct)
        {
            AvailableUpdates.BeginLoad();
            AvailableAddOns.BeginLoad();

            HashSet<PackageKey>? keys = null;

            var repositories = new ViewModelCollection<IPackageRepository>(_dispatcher, packageRepositories ?? AddOnChannels);

            async Task<(ArtifactId<PackageKey, SemanticVersion>? Id, string Channel)> updateCore(IPackageRepository packageRepository)
            {
                // The continuation here may run off the UI thread; it only builds the tuple, and
                // the outer await resumes on the captured context.
                var packageContent = await packageRepository.ListHighestVersionsAsync(ct).ConfigureAwait(false);

                // Picks the package-manager entry from the channel's highest versions; for a
                // listing of (A 1.0) and (package manager 2.1) the id is (package manager, 2.1),
                // and with no such entry it is null.
                var id = packageContent.Packages.Select(p => new ArtifactId<PackageKey, SemanticVersion>(p.Key, p.Version))
                    .FirstOrDefault(p => p.Key.Equals(PackageKeys.ElreviaPackageManager));

                return (id, packageRepository.Metadata.Channel);
            }

            foreach (var repository in repositories)
            {
                try
                {
                    var (id, channel) = await updateCore(repository).ConfigureAwait(true);

                    // Removal happens before the null check, so a channel without a
                    // package-manager entry still loses its entries in AvailableAddOns.
                    AvailableAddOns.RemoveAll(_ => _.Channel == channel);

                    if (id is null)
                    {
                        continue;
                    }

                    // Reuses the existing update entry for the same key, so repeated checks do not
                    // add duplicates.
                    var addOn = AvailableUpdates.FirstOrDefault(_ => _.Key.Equals(id.Key))
                        ?? NewAddOn(id.Key, id.Version, repository);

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

        /// <summary>
        /// The file dialog stands in for a folder picker: with name validation and the
        /// file-existence check off, accepting the placeholder file name yields a path inside the
        /// chosen folder, and DirectoryName is that folder.
        /// </summary>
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

            var path = new FileInfo(dialog.FileName).DirectoryName;

            // The folder must equal an installation's location string exactly; when none matches,
            // the current installation is kept and only its list is rebuilt.
            Installation = _installationTarget.GetInstallations().FirstOrDefault(i => i.Id.Location == path) ?? Installation;
            UpdateInstalledAddOns();
        }

        /// <summary>
        /// Packages other than the package manager pass at once. For the package manager, an
        /// available version of 2.1.0 against a running 2.0.0 asks the user; Yes starts the
        /// self-update and returns false, so the install plan is not run, while No lets the install
        /// go on.
        /// </summary>
        private async Task<bool> IsPackageManagerUpdateValid(PackageInfo package)
        {
            if (package.Key.Name != "Elrevia.Package.Manager")
            {
                return true;
            }

            // First throws when no add-on channel has the package's source as its channel.
            var channel = AddOnChannels.First(x => x.Metadata.Channel == package.Source);

            var availablePackageManagerVersion = await GetAvailablePackageMangerVersion(channel).ConfigureAwait(true);

            // The TryParse result is discarded, so a version string that fails to parse is not
            // reported.
            _ = SemanticVersion.TryParse(_shellService.AssemblyInformation.Version, out var installedPackageManagerVersion);

            var updateAvailable = availablePackageManagerVersion > installedPackageManagerVersion;

            if (updateAvailable)
            {
                var selfUpdate = await ShowPackageManagerUpdateMessageAsync(installedPackageManagerVersion); ;

                if (selfUpdate)
                {
                    _selfUpdater.TryPackageManagerUpdate();

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// After the first successful check the version is served from the field; otherwise the
        /// full update check runs once more to fill it.
        /// </summary>
        private async Task<SemanticVersion> GetAvailablePackageMangerVersion(IPackageRepository channel)
        {
            if (_availablePackageManagerVersion is not null)
            {
                return _availablePackageManagerVersion;
            }

            await CheckPackageManagerAvailability();

            return _availablePackageManagerVersion!;
        }

        private async Task<bool> ShowPackageManagerUpdateMessageAsync(SemanticVersion installedPackageManagerVersion)
        {
            const string message = @"An update of the ELREVIA Package Manager is available.

Download new version?";

            var result = await _dialogService.ShowMessageDialogAsync("ELREVIA Package Manager Update", message, MessageDialogType.Question, MessageDialogButton.YesNo).ConfigureAwait(true);

            // Only a result with the Yes flag counts as consent to update.
            return result.HasFlag(MessageDialogResult.Yes);
        }

        /// <summary>
        /// On success the version chosen in the package-manager update entry is cached for
        /// IsPackageManagerUpdateValid; a failed check leaves the cached version as it was.
        /// </summary>
        private async Task<bool> CheckPackageManagerAvailability()
        {
            var checkForUpdatesSucceeded = await CheckForUpdatesAsync(AddOnChannels, default).ConfigureAwait(true);

            if (checkForUpdatesSucceeded is not true)
            {
                return false;
            }

            // First throws when none of the checked channels listed the package manager.
            var available = AvailableUpdates.First(x => x.Key.Equals(PackageKeys.ElreviaPackageManager));

            _availablePackageManagerVersion = available.Versions.SelectedItem;

            return true;
        }

        /// <summary>
        /// An empty ViewModelCollection shows the missing-channel dialog. An empty array is not
        /// such a collection, so it falls through: it returns true when enableAll is set, otherwise
        /// it shows the inactive-channel dialog with a count of 0.
        /// </summary>
        private async Task<bool> IsAnyChannelEnabled<TKey, TVersion>(IEnumerable<IRepository<TKey, TVersion>> channels, bool enableAll)
        {
            if (!channels.Any() && channels is ViewModelCollection<IRepository<TKey, TVersion>> collection)
            {
                await ShowNoChannelMessageAsync(collection).ConfigureAwait(true);

                return false;
            }

            if (channels.Any(channel => channel.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey) is true))
            {
                return true;
            }

            if (enableAll)
            {
                foreach (var channel in channels)
                {
                    // With enableAll set, every channel passed in is switched on and the method
                    // reports success without any dialog.
                    channel.SetValue(Metadata.Channel.IsEnabledKey, true);
                }

                return true;
            }

            // The count of all channels passed in decides what the dialog's Yes does.
            await ShowNoChannelEnabledMessageAsync(channels.Count()).ConfigureAwait(true);

            return false;
        }

        /// <summary>
        /// When channel changes are not allowed, only a warning is shown. Otherwise Yes adds the
        /// default channel enabled and stores it in the settings, No adds it disabled, and Cancel
        /// (a null answer) asks before resetting to the default channels.
        /// </summary>
        private async Task ShowNoChannelMessageAsync(IEnumerable<object> channels)
        {
            if (!_settingsProvider.AllowAddOnChannelsChanges)
            {
                await _dialogService.ShowMessageDialogAsync("Missing Channel", Installer_Strings.Channel.NoChannelMessage, MessageDialogType.Warning).ConfigureAwait(true);

                return;
            }

            async Task OnMissingChannelAnswerAsync(bool? setAsDefault)
            {
                if (setAsDefault is null)
                {
                    await ConfirmResetToDefaultAsync().ConfigureAwait(true);

                    return;
                }

                // The new channel gets the fixed default URI and name from the string resources,
                // with both timestamps set to now.
                var repository = _repositoryProvider.Add(new(new Uri(Installer_Strings.Channel.BelbemexUri), Installer_Strings.Channel.DefaultChannelName, DateTime.Now, DateTime.Now));
                repository.SetValue(Metadata.Channel.IsEnabledKey, setAsDefault is true);
                AddOnChannels.Add(repository);

                if (setAsDefault is true)
                {
                    _settingsProvider.Set("AddOnChannel", repository.Metadata.Channel);

                    AvailableAddOns.Clear();
                }
            }

            async Task ConfirmResetToDefaultAsync()
            {
                const string message = "Reset all to default? (This will override all previously configured add-on channels)";

                var result = await _dialogService.ShowMessageDialogAsync("Reset", message, MessageDialogType.Warning, MessageDialogButton.YesNo).ConfigureAwait(true);

                // Only an answer with the No flag stops the reset; any other answer goes on.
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

            await _dialogService.ShowMessageDialogAsync("Missing Channel", message, MessageDialogType.Question, MessageDialogButton.YesNoCancel, OnMissingChannelAnswerAsync).ConfigureAwait(true);
        }
        /// <summary>
        /// Only an answer of false does nothing. One channel is enabled directly and stored in the
        /// settings; with more than one, a flag is set for the next activation; with zero, an error
        /// is shown.
        /// </summary>
        private async Task ShowNoChannelEnabledMessageAsync(int channelCount)
        {
            if (!_settingsProvider.AllowAddOnChannelsChanges)
            {
                await _dialogService.ShowMessageDialogAsync("Inactive Channel", Installer_Strings.Channel.NoChannelEnabledMessage, MessageDialogType.Warning).ConfigureAwait(true);

                return;
            }

            async Task OnInactiveChannelAnswerAsync(bool? setEnabled)
            {
                if (setEnabled == false)
                {
                    return;
                }

                if (channelCount == 1)
                {
                    // Single throws unless AddOnChannels holds exactly one entry at this point.
                    var metadata = AddOnChannels.Single().Metadata;

                    metadata.SetValue(Metadata.Channel.IsEnabledKey, true);

                    _settingsProvider.Set("AddOnChannel", metadata.Channel);
                }
                else if (channelCount > 1)
                {
                    // Nothing is enabled yet: the next ActivateAsync passes this flag to
                    // IsAnyChannelEnabled, which enables every add-on channel, and ActivateAsync
                    // clears it after starting that check.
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

            await _dialogService.ShowMessageDialogAsync("Inactive channel", message, MessageDialogType.Question, MessageDialogButton.YesNo, OnInactiveChannelAnswerAsync).ConfigureAwait(true);
        }
    }
}
