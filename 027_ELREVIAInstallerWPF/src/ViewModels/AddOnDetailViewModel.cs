/*
 * Presents one add-on in the add-on lists. The entry comes from one of three sources: an installed
 * add-on, a bare package key, or browse data from a channel listing several versions. Every
 * constructor runs through the key constructor. That constructor creates the version list and the
 * install and uninstall commands, and subscribes to version-change messages. The browse
 * constructor limits the selectable versions and picks one; the local constructor selects the
 * installed version. Install and uninstall both run an installer plan through the messenger and
 * then ask the installation view model to reload its add-ons. Activation loads the add-on details
 * for a requested or selected version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class AddOnDetailViewModel : ViewModelBase, IActivatable
{
    private readonly IPackageDBContext _packageDBContext;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly IInstallationDetailViewModel _installationDetailViewModel;
    private readonly IDispatcher _currentDispatcherWrapper;
    private readonly IMessenger _messenger;
    private AddOn? _addOn;
    private bool _isSelected;

    public PackageKey Key { get; }
    /// <summary>The channel the add-on was found in; null for an installed add-on.</summary>
    public string? Channel { get; }
    public AddOn? AddOn
    {
        get => _addOn;
        set => SetProperty(ref _addOn, value);
    }
    public PackageVersionCollection Versions { get; }
    public ICollection<PackageReference> Dependencies { get; }
    public bool IsLocal { get; }
    public bool IsUpdate { get; }
    public bool IsBrowseEntry { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    public bool IsValidAddOn => AddOn?.Status == AddOnStatus.Valid;
    public IAsyncCommand InstallCommand { get; }
    public IAsyncCommand UninstallCommand { get; }
    public SemanticVersion? InitialVersion { get; internal set; }
    /// <summary>The add-on in its selected version, from its channel: what installing it installs.</summary>
    public PackageInfo SelectedPackage => new(new(Key, Versions.SelectedItem ?? Key.Version)) { Source = Channel };


    public AddOnDetailViewModel(AddOn addOn,
                          Installation installation,
                          IInstallationDetailViewModel installationDetailViewModel,
                          IPackageRepositoryProvider packageRepositoryProvider,
                          IPackageDBContext packageDBContext,
                          ILogger<AddOnDetailViewModel> logger,
                          IDispatcher currentDispatcherWrapper,
                          IMessenger messenger) : this(addOn.PackageKey, null, false, installationDetailViewModel, packageRepositoryProvider, packageDBContext, logger, currentDispatcherWrapper, messenger)
    {
        // Local add-on: selected when the installation lists its key.
        AddOn = addOn;
        // Set after the chained constructor, which passes null as the channel and false as the
        // update flag for installed add-ons.
        IsLocal = true;

        Dependencies = addOn.Dependencies;
        IsSelected = installation.FindAddOn(a => a.PackageKey.Equals(addOn.PackageKey)) is not null;
        InitialVersion = addOn.Version;

        // The installed version becomes both the initial and the selected version, and Refresh
        // updates the list view.
        Versions.SelectedItem = addOn.Version;
        Versions.Refresh();
    }


    public AddOnDetailViewModel(PackageKey key,
                          string? channel,
                          bool isUpdate,
                          IInstallationDetailViewModel installationDetailViewModel,
                          IPackageRepositoryProvider packageRepositoryProvider,
                          IPackageDBContext packageDBContext,
                          ILogger<AddOnDetailViewModel> logger,
                          IDispatcher currentDispatcherWrapper,
                          IMessenger messenger)
    {
        using var _ = _logger.MethodScope();

        Key = key;
        Channel = channel;
        IsUpdate = isUpdate;

        _packageDBContext = packageDBContext;
        _packageRepositoryProvider = packageRepositoryProvider;
        _installationDetailViewModel = installationDetailViewModel!;
        _currentDispatcherWrapper = currentDispatcherWrapper;
        _messenger = messenger;

        // Created before the commands, because both command lambdas read version state.
        Versions = new PackageVersionCollection();

        // Install and uninstall run as installer plans through the main view model; the installed list is read again afterwards.
        InstallCommand = new AsyncCommand(() => RunPlanAsync(new InstallPackagesAction(_installationDetailViewModel.Installation, [SelectedPackage])));
        // Uninstall targets the initial version, falling back to the key's version, rather than
        // the selected one, so choosing another version in the list does not change what is
        // removed.
        UninstallCommand = new AsyncCommand(() => RunPlanAsync(new UninstallPackagesAction(_installationDetailViewModel.Installation, [new PackageInfo(new(Key, InitialVersion ?? Key.Version))])));

        // On a version-change message, the version state is updated on the dispatcher. After that,
        // the add-on details are loaded only if none are held yet, with an exact "=version"
        // constraint on the key's name.
        _messenger.Register<AddOnDetailViewModel, PropertyChangedMessage<SemanticVersion>>(this, async (recipient, msg) =>
        {
            using var _ = _logger.MethodScope();

            await _currentDispatcherWrapper.InvokeAsync(() =>
            {
                recipient.InitialVersion = msg.NewValue;
                recipient.Versions.SelectedItem = msg.NewValue;
                recipient.Versions.Refresh();
            });

            AddOn ??= await _packageDBContext.GetPackageNoDependencies(key.Name, $"={msg.NewValue}");
        });
    }


    public AddOnDetailViewModel(ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData> browseData,
                          string? channel,
                          bool isUpdate,
                          IInstallationDetailViewModel installationDetailViewModel,
                          IPackageRepositoryProvider packageRepositoryProvider,
                          IPackageDBContext packageDBContext,
                          ILogger<AddOnDetailViewModel> logger,
                          IDispatcher currentDispatcherWrapper,
                          IMessenger messenger) : this(browseData.Key, channel, isUpdate, installationDetailViewModel, packageRepositoryProvider, packageDBContext, logger, currentDispatcherWrapper, messenger)
    {
        IsBrowseEntry = true;
        IsUpdate = isUpdate;
        // Offers the browse data's versions without duplicates and newest first, limited to the
        // key's major and minor version. For example, with key 2.3.1 and versions 2.4.0, 2.3.5,
        // 2.3.1 and 1.9.0, the list holds 2.3.5 and 2.3.1.
        Versions.Initialize(browseData.Collection!.Select(d => d.Version).Distinct().OrderByDescending(v => v), new()
        {
            onCompleted = new((o, s, c) => s.Refresh()),
            filter = (ver) => ver.Major == Key.Version.Major && ver.Minor == Key.Version.Minor
        });

        // Selects the newest version that passed the filter.
        Versions.SelectedItem ??= Versions.FirstOrDefault();
        if (Versions.SelectedItem is null)
        {
            // If no version passed the filter, the list is reduced to the key's own version.
            Versions.Clear();
            Versions.Add(Key.Version);
            Versions.Refresh();
        }

        // Further fallbacks: first a version with the same standard version as the key, and then
        // the key's version itself.
        Versions.SelectedItem ??= Versions.FirstOrDefault(v => v.StandardVersion.Equals(Key.Version.StandardVersion));
        Versions.SelectedItem ??= Key.Version;

        InitialVersion = Versions.SelectedItem;

        // Preselected only for updates, and only when the installation holds an add-on with an
        // equal key whose version differs from the selected one.
        IsSelected = isUpdate && _installationDetailViewModel.Installation?.FindAddOn(a => a.PackageKey.Equals(Key)) is { } installed && installed.Version != Versions.SelectedItem;
    }


    public override void Cleanup()
    {
        using var _ = _logger.MethodScope();

        // Announces disposal first, then drops every registration of this instance, including the
        // version-change handler.
        _messenger.Send(new AddOnDetailViewDisposingMessage());
        _messenger.UnregisterAll(this);
        base.Cleanup();
    }


    public async Task ActivateAsync(object parameter)
    {
        using var _ = _logger.MethodScope();
        switch (parameter)
        {
            // A key and version pair loads exactly that version. A failed load leaves AddOn null
            // instead of throwing, and the selected-version load below is skipped.
            case (PackageKey key, SemanticVersion version):
                try
                {
                    AddOn = await _packageDBContext.GetPackageNoDependencies(key.Name, $"={version}").ConfigureAwait(false);
                }
                catch (Exception)
                {
                    AddOn = null;
                }
                return;
            default:
                break;
        }

        // Any other parameter loads the selected version. Exceptions from this load are not caught
        // here.
        AddOn = await _packageDBContext.GetPackageNoDependencies(Key.Name, $"={Versions.SelectedItem}");
    }


    public void Standby() { }


    /// <summary>Runs the action as an installer plan through the main view model, then reads the installed add-ons again.</summary>
    private async Task RunPlanAsync(IInstallerAction action)
    {
        // The plan is run through the messenger under the add-on's name, and the installed add-ons
        // are reloaded only after it has finished.
        await _messenger.RunPlanAsync(Key.Name, action);
        _installationDetailViewModel.UpdateInstalledAddOns();
    }

}
