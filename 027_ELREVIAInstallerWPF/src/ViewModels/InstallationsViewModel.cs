/*
 * Builds the list of installation cards and works out each installation's status. The constructor
 * binds the card collection to the installation target's installations, keyed by id, and processes
 * it again whenever an installations-updated message arrives. ActivateAsync waits in turn for the
 * settings, the open-source package configuration and every card's check, each for up to 20
 * seconds. LoadData runs between the second and third waits and pushes the installations through a
 * chain of status checks. A timeout, or an InvalidOperationException from any step, clears the
 * list instead of showing partial data.
 */
using ELREVIA.Installer.WPF.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository;
using Deployment.Repository.Package;
using ELREVIA.Installer.Specialized.Utils;
using Microsoft.Extensions.Logging;
using System.Linq;
using ELREVIA.Installer.Implementations;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class InstallationsViewModel : ViewModelBase, IInstallationsViewModel, IActivatable
    {
        private readonly ILogger<IInstallationsViewModel> logger;
        private readonly IDispatcher dispatcher;
        private readonly ISetupRepositoryProvider setupRepositoryProvider;
        private readonly IPackageRepositoryProvider packageRepositoryProvider;
        private readonly INavigator navigator;
        private readonly ISettingsProvider settingsProvider;
        private readonly ITime time;

        public IViewModelCollection<IInstallationCardViewModel> Installations { get; }

        public InstallationsViewModel(
            IInstallationTarget installationTarget, ISetupRepositoryProvider setupRepositoryProvider, IPackageRepositoryProvider packageRepositoryProvider, ILogger<IInstallationsViewModel> logger, IDispatcher dispatcher, INavigator navigator, ISettingsProvider settingsProvider, ITime time, IMessenger messenger) : base(messenger)
        {
            this.logger = logger;
            this.dispatcher = dispatcher;
            this.setupRepositoryProvider = setupRepositoryProvider;
            this.packageRepositoryProvider = packageRepositoryProvider;
            this.navigator = navigator;
            this.settingsProvider = settingsProvider;
            this.time = time;

            // The adapter wraps each Installation in an InstallationCardViewModel that shares the
            // navigator, settings, time and messenger, and calls the add and remove callbacks
            // below as cards come and go.
            Installations = new ViewModelCollectionAdapter<ViewModelCollection<IInstallationCardViewModel>, IInstallationCardViewModel, InstallationCardViewModel, Installation, IProductId>(
                new ViewModelCollection<IInstallationCardViewModel>(onAdd: InstallationCardCreateAction, onRemove: InstallationCardRemoveAction),
                vm => vm.Installation, (inst) => new InstallationCardViewModel(navigator, settingsProvider, time, messenger, inst));

            Installations.SetSource(installationTarget.Installations, i => i.Id);

            // After a removal or a setup update the navigator tells the installations as they are now: the cards follow the live list again.
            messenger.Register<InstallationsViewModel, WPF.Messages.InstallationsUpdatedMessage>(this, (r, _) => r.Installations.Process());
        }


        public async Task ActivateAsync(object parameter)
        {
            // Cards are ordered by installation name before any waiting starts.
            Installations.SortAndFilter(i => i.Installation.Name);

            try
            {
                var settingsToken = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;
                // The wait spins on a thread-pool thread without pausing until the flag is set or
                // the 20-second token cancels, then returns the flag's final value. A false result
                // becomes a TimeoutException, which is handled below by clearing the list.
                if (!await Task.Run(() => { while (!settingsToken.IsCancellationRequested && !settingsProvider.SettingsLoaded) ; return settingsProvider.SettingsLoaded; }))
                    throw new TimeoutException();

                // wait until opensource package is configured
                var token = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;
                if (!await Task.Run(() => { while (!token.IsCancellationRequested && !setupRepositoryProvider.OpenSourcePackage.IsConfigured) ; return setupRepositoryProvider.OpenSourcePackage.IsConfigured; }))
                    throw new TimeoutException();
                // LoadData runs only after both earlier waits succeed.
                LoadData();

                // wait until all installations have been processed
                token = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;
                if (!await Task.Run(() => {
                    while (!token.IsCancellationRequested)
                    {
                        // The loop ends as soon as every card reports IsCheckDone; an empty list
                        // satisfies All at once.
                        if (Installations.All(inst => inst.IsCheckDone))
                            break;
                    }

                    return Installations.All(inst => inst.IsCheckDone);
                }))
                    throw new TimeoutException();
            }
            catch (TimeoutException)
            {
                // request has timed out - stop loading
                Installations.Clear();
            }
            catch (InvalidOperationException)
            {
                // If there are not configured repositories stop loading
                Installations.Clear();
            }           
        }
        
        public void Standby() {/* Nothing to do */}

        private void LoadData()
        {
            // The checks are lazy iterators, so nothing runs until AddRange enumerates them. Each
            // installation passes first through the new-version check, then the solution-pack
            // check, then the up-to-date check, and Process is called on the collection
            // afterwards.
            Installations.AddRange(CheckNoUpdatesAvailable(CheckSolutionPacksNeeded(CheckNewInstallationVersionAvailable())));
            Installations.Process();
        }

        /// <summary>
        /// Yields one Installation per existing card. It is marked UpgradeAvailable, with the newer
        /// product id, when the repository has a higher version of the same package key in the
        /// installation's channel.
        /// </summary>
        private IEnumerable<Installation> CheckNewInstallationVersionAvailable()
        {
            var packageRepository = this.packageRepositoryProvider.DefaultPackageRepository;
            foreach (var installation in Installations)
            {
                IProductId newInstallationProductId = null;
                // Keys compare case-insensitively. When several higher ids match, the last one in
                // the repository's order is kept; for example, installed 1.0 with ids listed as
                // 1.2 then 1.1 yields 1.1.
                foreach (var id in packageRepository.GetAllLatestPackageIds(installation.Installation.Channel))
                {
                    if (id.MetadataKey.Equals(installation.Installation.Data.PackageKey, StringComparison.OrdinalIgnoreCase) 
                        && id.Version > installation.Installation.Data.PackageVersion)
                        newInstallationProductId = id;
                }
                
                if (newInstallationProductId is not null)
                    yield return installation.Installation.With(InstallationStatus.UpgradeAvailable, newInstallationProductId);
                else
                    yield return installation.Installation;
            }
        }

        private IEnumerable<Installation> CheckNoUpdatesAvailable(IEnumerable<Installation> availableInstallationsWithNewVersions)
        {
            var packageRepository = this.packageRepositoryProvider.DefaultPackageRepository;
            foreach (var installation in availableInstallationsWithNewVersions)
            {
                // Stays true only if no latest id in the channel has the same key and a higher
                // version.
                var noUpdatesAvailable = true;
                foreach (var id in packageRepository.GetAllLatestPackageIds(installation.Channel))
                {
                    if (id.MetadataKey.Equals(installation.Data.PackageKey, StringComparison.OrdinalIgnoreCase) 
                        && id.Version > installation.Data.PackageVersion)
                    {
                        noUpdatesAvailable = false;
                    }
                }

                // UpToDate also needs the installation to be compatible; otherwise the status set
                // by the earlier checks is kept.
                if (noUpdatesAvailable && installation.IsCompatible)
                    yield return installation.With(InstallationStatus.UpToDate);
                else
                    yield return installation;
            }
        }

        private IEnumerable<Installation> CheckSolutionPacksNeeded(IEnumerable<Installation> upgradeAvailableInstallations)
        {
            var setupRepository = this.setupRepositoryProvider.DefaultSetupRepository;
            var packageRepository = this.packageRepositoryProvider.DefaultPackageRepository;
            foreach (var installation in upgradeAvailableInstallations)
            {
                // Without a default setup repository, every installation passes through unchanged.
                if (setupRepository is not null)
                {
                    // When a setup in the repository carries the installation's own package key,
                    // the current package id and version are recorded as the unannounced product
                    // id, and the solution-pack check is skipped.
                    var currentInstallationHasPackageToUannouncedHandling = setupRepository.Setups
                        .Select(setup => setup.Id).Any(id => id.MetadataKey.Equals(installation.Data.PackageKey, StringComparison.OrdinalIgnoreCase));
                    
                    if (currentInstallationHasPackageToUannouncedHandling)
                    {
                        installation.NewUnannouncedInstallationProductId = installation.Data.PackageId with {Version = installation.Data.PackageVersion};
                        yield return installation;
                        continue; // will be displayed in TextBlock: Package currently unannounced handled by Package manager
                    }
                    
                    var requiredSolutionPackLocations = packageRepository.ResolveSetupPackages(installation.Data.PackageId, SetupContext.None).Select(loc => loc.FilePath.Location);
                    var requiredSolutionPacks = requiredSolutionPackLocations.ToArray();
                    var setupIds = setupRepository.Setups.Select(setup => setup.Id);
                    var availableSetupIds = setupIds.ToArray();
                    // Required locations and setup ids are paired by position, up to the length of
                    // the shorter list. Any pair whose location differs from the setup's key
                    // counts as missing. For example, required [A, B] with setups [A, C] is
                    // missing, while no setups at all gives no pairs and nothing missing.
                    var missingSolutionPacks = requiredSolutionPacks.Zip(availableSetupIds,
                        (required, available) => !required.Equals(available.MetadataKey)).Any(missing => missing);

                    if (missingSolutionPacks)
                    {
                        // The installation is changed in place: all required locations are stored,
                        // not only the unmatched ones, together with the new product id, and the
                        // status becomes NeedSolutionPacks.
                        installation.SolutionPackData = new SolutionPackData()
                        {
                            NewInstallationProductId = installation.NewInstallationProductId,
                            MissingSolutionPacks = requiredSolutionPacks
                        };
                        installation.Status = InstallationStatus.NeedSolutionPacks;
                        yield return installation;
                        continue;
                    }
                }
                
                yield return installation;
            }
        }

        private void InstallationCardCreateAction(IInstallationCardViewModel vm)
        {
            // New cards are marked for the install action, and their displayed item is refreshed
            // by installation path.
            vm.InstallAction = true;
            Installations.UpdateDisplayedItem(vm, i => i.InstallationPath);
        }

        /// <summary>
        /// Removed cards lose the install action flag.
        /// </summary>
        private void InstallationCardRemoveAction(IInstallationCardViewModel vm) => vm.InstallAction = false;
    }
}
