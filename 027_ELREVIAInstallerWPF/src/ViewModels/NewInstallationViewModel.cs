/*
 * Backs the new-installation page. It lists setups, their versions and existing installations,
 * validates the installation name and add-on configuration file, and starts the install.
 * ActivateAsync reads setups and add-ons from the configured repositories off the UI thread, fills
 * the lists, and maps each setup version to the add-ons that fit it; Standby empties the lists
 * again. Error gates InstallCommand. That command asks before changing an existing installation,
 * picks the configured add-ons for the chosen version, and starts an install task that returns to
 * the installations page on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.Interfaces;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using ELREVIA.Installer.Utilities;

using Microsoft.Win32;

using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging.Messages;
using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.WPF.Messages;
using static ELREVIA.Installer.WPF.Resources;

using IInstallationTask = ELREVIA.Installer.ObservableTask;
using ELREVIA.Installer.WPF.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.ViewModels
{
    /// <summary>
    /// A view model for a new installation.
    /// </summary>
    public sealed partial class NewInstallationViewModel : ViewModelBase, INewInstallationViewModel, IActivatable, IDataErrorInfo
    {
        /// <summary>
        /// Task started from here.
        /// </summary>
        public ObservableTask CurrentTask => _currentTask;

        /// <summary>
        /// Progress of <see cref="CurrentTask"/>.
        /// </summary>
        public TaskProgress CurrentTaskProgress => _currentTaskProgress;

        /// <summary>
        /// Selectable platforms.
        /// </summary>
        public IViewModelCollection<Architecture> Platforms => _platforms;

        /// <summary>
        /// Selectable setups.
        /// </summary>
        public IViewModelCollection<IProductKey> Setups => _setups;

        /// <summary>
        /// Selectable versions.
        /// </summary>
        public IViewModelCollection<IProductId> Versions => _versions;

        /// <summary>
        /// Information on existing installations.
        /// </summary>
        public IViewModelCollection<Installation> Installations => _installations;

        public Installation SharedInstallation => _sharedInstallation;

        /// <summary>
        /// Each change re-raises Error and the install command's CanExecute, so the button follows
        /// validation as the user types.
        /// </summary>
        public string InstallationName
        {
            get => _installationName;
            set
            {
                _installationName = value;
                OnPropertyChanged(nameof(InstallationName));
                OnPropertyChanged(nameof(Error));
                InstallCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Same notifications as InstallationName. Null means no add-on file, which Error accepts.
        /// </summary>
        public string AddOnConfigurationFile
        {
            get => _addOnConfigurationFile;
            set
            {
                _addOnConfigurationFile = value;
                OnPropertyChanged(nameof(AddOnConfigurationFile));
                OnPropertyChanged(nameof(Error));
                InstallCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Command for the installation setup execution.
        /// </summary>
        public AsyncCommand InstallCommand { get; }

        /// <summary>
        /// Command for add-on configuration file selection.
        /// </summary>
        public RelayCommand SelectAddOnConfigurationCommand { get; }

        /// <summary>
        /// Command for add-on configuration file cleanup.
        /// </summary>
        public RelayCommand ClearAddOnConfigurationCommand { get; }

        /// <summary>
        /// Error information according to <see cref="IDataErrorInfo"/>.
        /// </summary>
        public string Error
        {
            // Checks run in order and the first failure wins: a missing or empty name, a character
            // not allowed in file names, a name already used by a listed installation, then an
            // add-on path that is not an absolute URI. A rooted path such as C:\cfg\addons.xml
            // passes that last check as a file URI, while a bare addons.xml fails it.
            get
            {
                if (_installationName == null)
                {
                    return string.Format(Properties.Resources.required_field, Properties.Resources.installation_name).ToUpper();
                }

                if (_installationName.Length == 0)
                {
                    return string.Format(Properties.Resources.required_field, Properties.Resources.installation_name).ToUpper();
                }

                if (_installationName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    return Properties.Resources.invalid_character_in_installation_name;
                }

                // The comparison is case-sensitive, so a name that differs only in case is
                // accepted.
                if (_installations.Select(i => i.Name).Contains(_installationName))
                {
                    return Properties.Resources.installation_name_must_be_unique;
                }

                if (_addOnConfigurationFile != null && !Uri.TryCreate(_addOnConfigurationFile, UriKind.Absolute, out _))
                {
                    return Properties.Resources.invalid_add_on_configuration_file.ToUpper();
                }

                // Null means valid, and InstallCommand's canExecute tests exactly this.
                return null!;
            }
        }

        /// <summary>
        /// Per-property errors are always null; all validation is reported through Error.
        /// </summary>
        public string this[string columnName] => null!;

        public NewInstallationViewModel(
            ISetupRepositoryProvider setupRepositoryProvider,
            IPackageRepositoryProvider addOnRepositoryProvider,
            ISettingsProvider settingsProvider,
            IInstallationTarget installationTarget,
            IInstallationTaskProvider installationTasks,
            INavigator navigator,
            IDialogService dialogService,
            IMessenger messenger,
            IDispatcher currentDispatcherWrapper)
        {
            // The setup list is rebuilt from the setup repositories on each activation; the
            // versions follow the selected setup.
            _setupRepository = setupRepositoryProvider;
            _addOnRepository = addOnRepositoryProvider;
            // Each change of the selected setup refills the versions list.
            _setups.SelectedItemChanged += _ => CompleteVersions();

            _settingsProvider = settingsProvider;
            _installationTarget = installationTarget;
            _navigator = navigator;
            _previousView = null!;

            _messenger = messenger;
            _currentDispatcherWrapper = currentDispatcherWrapper;
            _dialogService = dialogService;

            _installationName = null!;

            // Windows is the only platform added; ActivateAsync selects a setup only while it is
            // the selected platform.
            _platforms.Add(Architecture.Windows, x => x.Name);
            // Null when no installation has this exact name: the screen works without one.
            _sharedInstallation = installationTarget.Installations.FirstOrDefault(inst => inst.Name == "ELREVIA Shared Installation")!;

            InstallCommand = new AsyncCommand(execute: async _ =>
            {
                try
                {
                    var setup = _setups.Selected;
                    var version = _versions.Selected;
                    // An installed product counts as the same only when both the setup key string
                    // and the version string match.
                    var existingInstallation = _installedProducts.FirstOrDefault(p => p.ProductId.Key.KeyString == setup.KeyString && p.Setup.ProductId.VersionString == version.VersionString);

                    if (existingInstallation is not null)
                    {
                        var confirmModificationMessage = new MessageBoxMessage(
                            Header: Properties.Resources.header_confirm_installation_modification, 
                            Message: string.Format(Properties.Resources.confirm_installation_modification, existingInstallation.Name),
                            Button: Convert.ToInt32(MessageBoxButton.OKCancel));
                        // Sent with the token "Request" on the injected messenger. A false answer
                        // cancels, and the cancellation is logged and rethrown like every other
                        // error.
                        var message = _messenger.Send(confirmModificationMessage, "Request");
                        if (!await message.Task)
                        {
                            throw new OperationCanceledException();
                        }
                    }

                    // Only add-ons that fit this setup version and are named in the configuration
                    // file (add-on numbers, as the command line's plug-in file) are installed, in
                    // installation order.
                    var configured = AddOnConfigurationFile is null ? [] : await PluginSet.Parse(File.ReadAllText(new Uri(AddOnConfigurationFile).LocalPath)).ReadInfo(Environment.OSVersion);
                    // A version without an entry gets no add-ons. The filter keeps the sorted
                    // order: with ids 3, 5 and 9 listed and a file naming 9 and 3, the packages
                    // are 3 then 9.
                    var packages = _addOnsInInstallationOrder.GetValueOrDefault(version, []).Where(configured.Contains).ToArray();
                    // On success the page navigates to the installations list. A failure shows an
                    // error dialog through the dispatcher wrapper.
                    var task = installationTasks.CreateInstall(setup, version, packages, InstallationName).WithContinuation(
                        action: _ => navigator.NavigateTo(Navigation.Installations),
                        catcher: ex =>
                        {
                            _currentDispatcherWrapper.Invoke(() =>
                                dialogService.ModalDefault.ShowError(ex.Message, Properties.Resources.installation_failed)
                            );
                        },
                        currentDispatcher: _currentDispatcherWrapper);
                    StartTask(task);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation(CANCELLED);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    throw;
                }
            },
            canExecute: _ => Error is null);

            // The dialog opens at the default configuration file name in the working directory.
            // The chosen name is stored only when Success returns true.
            SelectAddOnConfigurationCommand = new RelayCommand(execute: () =>
            {
                try
                {
                    var openFileDialog = _dialogService.CreateOpenFileDialog();
                    openFileDialog.Filter = Properties.Resources.xml_filter;
                    openFileDialog.FileName = Path.Combine(_settingsProvider.WorkingDir, Properties.Resources.add_on_configuration_filename);
                    if (openFileDialog.ShowDialog() == true)
                    {
                        if (Success(assert: openFileDialog.CheckFileExists, message: $"The file {openFileDialog.FileName} does not exists."))
                        {
                            AddOnConfigurationFile = openFileDialog.FileName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    // A failure is recorded as a failed task through AddState and is also shown in
                    // an error dialog.
                    var task = (IInstallationTask)installationTasks.CreateFailure(Properties.Resources.select_configuration_failed, ex);
                    AddState(task);

                    dialogService.ModalDefault.ShowError(ex.Message, Properties.Resources.installation_failed);
                }
            });

            // Setting null goes through the setter, so validation and CanExecute are refreshed.
            ClearAddOnConfigurationCommand = new RelayCommand(execute: () => AddOnConfigurationFile = null);
        }

        /// <summary>
        /// Executes the callback when this view is about to activate.
        /// </summary>
        /// <param name="parameter">Activation parameters.</param>
        public async Task ActivateAsync(object? parameter)
        {
            // The source is disposed when activation ends; cancelling all installer work cancels
            // the reading here too.
            using var cancellation = ServiceLocator.CurrentLocator.GetRequiredService<ICancellationController>().AddCancellationTokenSource();
            // The token is passed to both Task.Run calls, which skip a read that has not started
            // once cancellation is requested. Task.Run does not interrupt a read that is already
            // running.
            var cancellationToken = cancellation.Token;
            // While this page activates, the navigator still shows the page it came from.
            _previousView = _navigator.CurrentPageKey;

            // The configured repositories (the providers are set up from the settings on first
            // use) are read off the UI thread.
            var context = new InstallerContext(ServiceLocator.CurrentLocator.GetSetupRepositoryProvider(), ServiceLocator.CurrentLocator.GetPackageRepositoryProvider());
            var addOns = await Task.Run(() => context.Packages().ToList(), cancellationToken);
            // Setups without a semantic version are dropped and never reach the list.
            _setupArtifacts = await Task.Run(() => context.Setups().Where(s => s.SemanticVersion is not null).ToList(), cancellationToken);
            // Installations are appended on each activation; Standby clears them, which keeps
            // repeated activations from listing them twice.
            foreach (var installation in _installationTarget.Installations)
                _installations.Add(installation);
            _setups.Add(_setupArtifacts.Select(s => (IProductKey)s.ProductId), x => x.KeyString);

            // Searches subsets of a group's keys as bit masks, with bit b standing for s.Keys[b],
            // from the full mask down to 0. A subset is skipped when every key of the group is
            // installed, or when it holds a key whose installed product has no error. The first
            // mask left is returned, or -1 when all are skipped. With two keys and neither
            // installed, 3 is returned at once. With only Keys[0] installed without error, 3 is
            // skipped and 2 is returned.
            _setups.Clear(s =>
            {
                var count = BitCount(s);
                for (var bits = 1 << count; --bits >= 0;)
                {
                    var excludeList = new List<IProductKey>();
                    for (var b = 0; b < count; ++b)
                    {
                        if ((bits & (1 << b)) == 0)
                        {
                            continue;
                        }

                        excludeList.Add(s.Keys[b]);
                    }

                    if (excludeList.All(exclude => _installedProducts.Any(inst => inst.ProductId.Key.KeyString == exclude.KeyString))
                        && s.Keys.Where(exclude => !excludeList.Contains(exclude)).All(exclude => _installedProducts.Any(inst => inst.ProductId.Key.KeyString == exclude.KeyString)))
                    {
                        continue;
                    }
                    if (excludeList.Any(exclude =>
                    {
                        return _installedProducts.FirstOrDefault(inst => inst.ProductId.Key.KeyString == exclude.KeyString) is { Error: null };
                    }))
                    {
                        continue;
                    }

                    return bits;
                }

                return -1;
            });

            {
                // The installer serves Windows setups only: with that platform selected, the first
                // setup is selected and its versions listed.
                if (_setups.TrySetSelected(_ => _platforms.Selected == Architecture.Windows))
                {
                    CompleteVersions();
                }
            }

            // The flag is raised before the add-on mapping and lowered in finally, so the loading
            // indicator clears even when a repository fails.
            _areAddOnsLoading = true;
            onAreAddOnsLoadingChanged(null);
            try
            {
                var packages = addOns.ToArray();
                // Each setup version gets the add-ons that fit its channel and product generation,
                // by number, which is their installation order.
                foreach (var setup in _setupArtifacts)
                {
                    // Overwrites any list stored for the same version by an earlier activation.
                    _addOnsInInstallationOrder[setup.PatchId] = packages.Where(p => p.Fits(setup.Repository.Channel, setup.ProductId.NumericId)).Select(p => p.Id).Distinct().Order().ToList();
                }
                _versions.Refresh();
                _platforms.Refresh();
            }
            catch (Exception ex)
            {
                // On failure every version maps to an empty list, so an install still runs, but
                // without add-ons.
                foreach (var setup in _setupArtifacts)
                {
                    _addOnsInInstallationOrder[setup.PatchId] = [];
                }

                // Only the message is logged here, not the exception object.
                _logger.LogError(ex.Message);

                _dialogService.ModalDefault.ShowError(ex.Message, Properties.Resources.repository_server_error_title);
            }
            finally
            {
                _areAddOnsLoading = false;
                onAreAddOnsLoadingChanged(null);
            }
        }

        /// <summary>
        /// Executes the callback when this view is about to be deactivated.
        /// </summary>
        public void Standby()
        {
            // The add-on mapping and the platform list are kept. The next ActivateAsync overwrites
            // the mapping and refills these three lists.
            _setups.Clear();
            _versions.Clear();
            _installations.Clear();
        }
    }
}
