/*
 * Holds the commands of the installation detail page, which keeps add-ons in three lists: the
 * installed ones, the ones found by a search, and available updates. Search and the update check
 * fill the last two with entries made by NewAddOn. The install commands collect the selected
 * entries' packages and pass them to InstallPackagesAsync, as does importing an add-on list. A
 * channel takes part in a search only while its IsEnabled value is on; ResetToDefaultChannelsAsync
 * sets that value to true for every loaded repository.
 */
using System.IO;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>The keys of a channel's switches.</summary>
public static class Metadata
{
    public static class Channel
    {
        /// <summary>
        /// Search reads this key through GetEffectiveIsEnabled, and ResetToDefaultChannelsAsync
        /// writes true under it.
        /// </summary>
        public const string IsEnabledKey = "IsEnabled";
    }
}

public sealed partial class InstallationDetailViewModel
{
    /// <summary>
    /// Uses the file dialog filter format of description and pattern pairs joined by '|'; export
    /// and import share it, so both offer the same .txt lists.
    /// </summary>
    private const string AddOnListFilter = "Add-on lists (*.txt)|*.txt|All files (*.*)|*.*";

    private readonly ISettingsProvider _settingsProvider;
    private readonly IPackageDBContext _packageDBContext;
    private readonly IInstallationTaskProvider _installationTaskProvider;
    private readonly IDialogService _dialogService;
    private readonly IDispatcher _dispatcher;
    private readonly ITime _time;
    private readonly IShellService _shellService;
    private readonly ILocalPackageHandler _localPackageHandler;
    private readonly IMessenger _messenger;
    private readonly IPackageManagerSelfUpdater _selfUpdater;
    private readonly IPackageRepositoryProvider _repositoryProvider;
    private readonly IInstallationImportExport _importExport;
    /// <summary>
    /// Resolved from the application's service provider when the view model is created, not passed
    /// to the constructor like the fields above.
    /// </summary>
    private readonly IInstallationTarget _installationTarget = App.Services.GetRequiredService<IInstallationTarget>();
    private readonly Dictionary<IPackageRepository, CancellationTokenSource> _pendingSearches = new();
    private bool _enableAllAddOnChannels;
    private bool _enableAllSetupChannels;
    private bool _autoCheckForUpdatesTriggered;
    private SemanticVersion? _availablePackageManagerVersion;

    /// <summary>
    /// Resolved again on each read; the add-on entries log under the AddOnDetailViewModel category.
    /// </summary>
    private static ILogger<AddOnDetailViewModel> AddOnLogger => App.Services.GetRequiredService<ILogger<AddOnDetailViewModel>>();

    /// <summary>The add-ons of all three lists.</summary>
    private IEnumerable<AddOnDetailViewModel> AddOns => InstalledAddOns.Concat(AvailableAddOns).Concat(AvailableUpdates).ToList();

    /// <summary>
    /// The entry starts with the single version passed in and takes its channel from the
    /// repository's metadata; CheckForUpdates passes isUpdate true for entries of AvailableUpdates.
    /// </summary>
    private AddOnDetailViewModel NewAddOn(PackageKey key, SemanticVersion version, IPackageRepository repository, bool isUpdate = false)
    {
        var addOn = new AddOnDetailViewModel(key, repository.Metadata.Channel, isUpdate, this, _repositoryProvider, _packageDBContext, AddOnLogger, _dispatcher, _messenger);
        addOn.Versions.Add(version);
        return addOn;
    }

    /// <summary>Forgets the installation shown, whose folder is gone.</summary>
    public Task DeleteAsync()
    {
        Installation = null;
        InstalledAddOns.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both install commands share InstallSelectedAsync and differ only in the list they read.
    /// </summary>
    private Task InstallAddOns() => InstallSelectedAsync(AvailableAddOns);

    private Task InstallUpdates() => InstallSelectedAsync(AvailableUpdates);

    /// <summary>Installs the selected add-ons of the list in their selected versions.</summary>
    private async Task InstallSelectedAsync(AddOnCollection addOns)
    {
        // SelectedPackage is the package in the version chosen on the entry; ToList fixes the
        // selection, so the count check and the install see the same packages.
        var packages = addOns.Where(a => a.IsSelected)
            .Select(a => a.SelectedPackage).ToList();
        // With nothing selected, InstallPackagesAsync is not called; ConfigureAwait(true) resumes
        // on the UI context.
        if (packages.Count > 0)
            await InstallPackagesAsync(packages).ConfigureAwait(true);
    }

    private void UnselectAddOns()
    {
        foreach (var addOn in AvailableAddOns) addOn.IsSelected = false;
    }

    private void SelectAllUpdates()
    {
        foreach (var addOn in AvailableUpdates) addOn.IsSelected = true;
    }

    /// <summary>
    /// The array fixes the set of enabled channels before the search starts.
    /// </summary>
    private async void Search() =>
        await SearchAddOnsAsync(AddOnChannels.Where(channel => channel.GetEffectiveIsEnabled(Metadata.Channel.IsEnabledKey)).ToArray()).ConfigureAwait(true);

    /// <summary>
    /// Null stands for every channel.
    /// </summary>
    private void CheckForUpdates() => CheckForUpdates(null);

    /// <summary>Checks the channels (null: all) for a package manager update, then lists the installed add-ons that have a newer version there.</summary>
    private async void CheckForUpdates(IEnumerable<IPackageRepository>? repositories)
    {
        // Continues only when CheckForUpdatesAsync returns true and an installation is shown.
        if (!await CheckForUpdatesAsync(repositories, default).ConfigureAwait(true) || Installation is not { } installation)
            return;
        foreach (var addOn in installation.AddOns.Where(a => a.IsOutdated))
        {
            // Among the installer context's packages with the add-on's id that fit the
            // installation's channel and numeric id, takes the highest version; null when there is
            // no context or no package fits.
            var newest = InstallerContext.Current?.Packages().Where(p => p.Id == addOn.AddOnKey.Id && p.Fits(installation.Channel, installation.NumericId)).MaxBy(p => p.Version);
            // With a channel list, the package is offered only if its repository's name is among
            // them; AddOrUpdate keys the entry by that repository.
            if (newest is not null && (repositories is null || repositories.Any(r => r.Name == newest.Repository.Name)))
                AvailableUpdates.AddOrUpdate(newest.Repository.Repository, NewAddOn(newest.Key, newest.Version, newest.Repository.Repository, true));
        }
    }

    private void InstallAddOnFromFile()
    {
        if (_dialogService.SelectFile(out var file, "Add-on packages (*.package)|*.package") && file is not null)
            ExecuteScanLocalFile(file);
    }

    /// <summary>The add-on in the package file ("KEY.VERSION.package", KEY numbered); none for another file.</summary>
    private static Task<IList<PackageInfo>?> ScanFileAsync(FileInfo file) => Task.Run<IList<PackageInfo>?>(() =>
        PackageFileHelper.SplitPackageId(file.FullName).Version is null ? [] : new[] { new PackageInfo { FilePath = file.FullName } }.Where(p => p.AddOn).ToList());

    private void ExportAddOnConfiguration()
    {
        // Nothing is written when no installation is shown or the save dialog is cancelled.
        if (Installation is not null && _dialogService.SaveFile(out var file, AddOnListFilter) && file is not null)
            _importExport.ExportAddOns(Installation, file.FullName);
    }

    /// <summary>Installs the add-ons an exported list names (each at least in its version) from the installation's channel.</summary>
    private async void ImportAddOnConfiguration()
    {
        // Leaves when no installation is shown or the open dialog is cancelled.
        if (Installation is null || !_dialogService.SelectFile(out var file, AddOnListFilter) || file is null)
            return;
        var packages = _importExport.ImportAddOns(file.FullName).ToList();
        // An empty list installs nothing.
        if (packages.Count > 0)
            await InstallPackagesAsync(packages).ConfigureAwait(true);
    }

    /// <summary>Switches every configured add-on channel on again and lists them anew.</summary>
    private Task ResetToDefaultChannelsAsync()
    {
        // Clearing first keeps a channel from being listed twice.
        AddOnChannels.Clear();
        foreach (var repository in _repositoryProvider.LoadedRepositories)
        {
            repository.SetValue(Metadata.Channel.IsEnabledKey, true);
            AddOnChannels.Add(repository);
        }
        // The earlier results came from the old channel selection; the list stays empty until the
        // next search.
        AvailableAddOns.Clear();
        return Task.CompletedTask;
    }
}
