/*
 * Prepares the review step before an installation by resolving the requested package ids into
 * PackageInfo entries. When certificate checking is enabled, it downloads each package to read its
 * signatures and leaf certificates. It also collects license entries and builds display rows, each
 * with a signature status. The results drive ContinueEnabled, which gates ContinueCommand; that
 * command hands the resolved packages to the progress page through MainModel.SwitchContent.
 * IsLoading is true while ActivateAsync runs and is cleared in a finally block, even when
 * resolution throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Specialized.Utils;
using ELREVIA.Installer.Implementations;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class InstallationMetadataViewModel : AbstractInstallationMetadataViewModel
    {
        private readonly IPackageRepositoryProvider packageRepositoryProvider;
        private readonly IInstallationTarget installationTarget;
        private readonly ISettingsProvider settingsProvider;
        private readonly ILocalPackageHandler localPackageHandler;
        private readonly ICertificateService certificateService;
        private readonly ICertificateDisplayService certificateDisplayService;
        private readonly IPackageManagerService packageManager;
        /// <summary>
        /// Filled by ActivateAsync and passed on by ContinueCommand; it stays empty until a
        /// MetadataOverviewParameter has been processed.
        /// </summary>
        private PackageInfo[] packagesToInstall = Array.Empty<PackageInfo>();
        public override IInstallationWizardMainViewModel MainModel { get; set; }
        public IList<PackageMetaInfoViewModel> PackageDisplayInformations { get; private set; }
        public IAsyncCommand ContinueCommand { get; private set; }
        public IAsyncCommand CancelCommand { get; private set; }
        public bool RequireLicenseAccepted { get; set; }
        public bool AreSignaturesMissing { get; set; }
        public bool IsLicenseAccepted { get; set; }
        public bool IgnoreMissingSignatures { get; set; }
        /// <summary>
        /// Continue is allowed when signatures are present or explicitly ignored, and the license
        /// is accepted or not required; for example, AreSignaturesMissing true with
        /// IgnoreMissingSignatures false gives false whatever the license state.
        /// </summary>
        public bool ContinueEnabled => (IgnoreMissingSignatures || (!AreSignaturesMissing)) && (IsLicenseAccepted || (!RequireLicenseAccepted));
        public bool IsLoading { get; private set; }

        public InstallationMetadataViewModel(IPackageRepositoryProvider packageRepositoryProvider, IInstallationTarget installationTarget, ISettingsProvider settingsProvider, ILocalPackageHandler localPackageHandler, ICertificateService certificateService, ICertificateDisplayService certificateDisplayService, IPackageManagerService packageManager)
        {
            this.packageRepositoryProvider = packageRepositoryProvider;
            this.installationTarget = installationTarget;
            this.settingsProvider = settingsProvider;
            this.localPackageHandler = localPackageHandler;
            this.certificateDisplayService = certificateDisplayService;
            this.certificateService = certificateService;
            this.packageManager = packageManager;

            // Both commands run the page switch on a thread-pool thread; ContinueCommand can only
            // execute while ContinueEnabled is true, and it sends the resolved packages as the
            // parameter.
            ContinueCommand = new AsyncCommand(async _ => await Task.Run(() => MainModel.SwitchContent(nameof(InstallationProgressViewModel), packagesToInstall)), _ => ContinueEnabled);
            CancelCommand = new AsyncCommand(async _ => await Task.Run(() => MainModel.SwitchContent("InstallationsViewModel", null)));
        }

        public override async Task ActivateAsync(object parameter)
        {
            Reset();
            IsLoading = true;
            try
            {
            // IsLoading is already set when control first returns to the caller here, so the UI
            // can show the loading state before resolution and downloads start.
            await Task.Yield();
            // Only a MetadataOverviewParameter is handled; any other parameter leaves the page
            // reset with no packages, and IsLoading goes back to false.
            switch (parameter)
            {
                case MetadataOverviewParameter input:
                {
                    var packageRepository = input.PackageRepository;

                    var installationSettings = new InstallationSettings(packageRepository.ProviderIdentity, settingsProvider);
                    var resolvedPackageReferences = new List<PackageInfo>();

                    // Packages already present in an installation are skipped; an id that cannot
                    // be resolved throws out of ActivateAsync after the finally block clears
                    // IsLoading.
                    foreach (var packageId in input.PackageIds)
                    {
                        ResolveModulePackages(packageId, resolvedPackageReferences);
                    }
                    packagesToInstall = resolvedPackageReferences.ToArray();

                    var certificates = new List<X509Certificate2>();
                    var acceptedSignatures = new List<AcceptedPackageSignature>();

                    // With certificate checking on, every resolved package is downloaded so that
                    // its signatures can be read from the local file.
                    if (installationSettings[InstallationSettingsKeys.CertificatesCheckEnabled])
                    {
                        foreach (var packageInfo in resolvedPackageReferences)
                        {
                            var file = packageRepository.Download(packageInfo.Id).FilePath.Location;
                            var signatures = certificateService.ReadSignatures(file);
                            // Adds one AcceptedPackageSignature per package, holding each
                            // signature's file name and subject, so acceptedSignatures.Count
                            // equals the number of checked packages.
                            acceptedSignatures.Add(new AcceptedPackageSignature(packageInfo.ProductId, signatures.Select(s => new PackageSignatureData(s.Filename, s.Subject)).ToArray()));

                            // Only the leaf of each chain is kept; a package with several chains
                            // adds several certificates.
                            foreach (var certificate in certificateService.GetCertificateChains(signatures).Select(x => x.Leaf()))
                            {
                                certificates.Add(certificate);
                            }
                        }
                    }
                    else
                    {
                        AreSignaturesMissing = false;
                    }

                    var licenseInfo = new List<string>() { };
                    var syncObject = new object();
                    // License lookups run in parallel, so the shared list is guarded by a lock. An
                    // entry counts as a license when its path is a URL or a .txt file. Only the
                    // count is used later, so the unpredictable order of entries does not matter.
                    Parallel.ForEach(resolvedPackageReferences, packageInfo =>
                    {
                        foreach (var info in packageRepository.ResolveInfo(packageInfo.ProductId.ToMetadataKey(), new SetupContext()))
                        {
                            if (info.Path.FilePath.IsUrl || info.Path.FilePath.Location.EndsWith(".txt"))
                            {
                                lock (syncObject)
                                {
                                    licenseInfo.Add(info.Value.ToString());
                                }
                            }
                        }
                    });

                    PackageDisplayInformations = await Task.Run(() => BuildDisplayEntries(packageRepository, resolvedPackageReferences));

                    // Returns at most one signature: the entry whose product key equals the fixed
                    // key below, and only when more than two packages were checked. With two or
                    // fewer it returns an empty array.
                    AcceptedPackageSignature[] SortOut(AcceptedPackageSignature[] data)
                    {
                        var result = new List<AcceptedPackageSignature>();

                        if(data.Length > 2)
                        { 
                            var sig = data.Where(sig => sig.ProductId.ToMetadataKey() == "ELREVIA_PrivateDeal_ELREVIA Software Deployment_ELREVIA").FirstOrDefault();
                            if (sig is not null)
                            {
                                result.Add(sig);
                            }
                        }

                        return result.ToArray();
                    }
                    var customSignatures = SortOut(acceptedSignatures.ToArray());

                    // Any license entry at all makes acceptance required.
                    RequireLicenseAccepted = licenseInfo.Count > 0;
                    // True only when checking is enabled and there are fewer leaf certificates
                    // than checked packages; for example, three packages yielding two leaf
                    // certificates gives 2 < 3, so signatures count as missing.
                    AreSignaturesMissing = (certificates.Count < acceptedSignatures.Count) && installationSettings[InstallationSettingsKeys.CertificatesCheckEnabled];
                    foreach (var pdi in PackageDisplayInformations)
                    {
                        // Each row, and recursively its add-on, gets an icon and a missing flag
                        // from customSignatures. A row counts as signed when some kept signature's
                        // product key contains the row's metadata key.
                        GetSigStatus(pdi);

                        void GetSigStatus(PackageMetaInfoViewModel pdi)
                        {
                            if (pdi.ProductId.ToString().Contains("ELREVIA Control"))
                            {
                                var sigList = customSignatures.Select(s => s).Where(s => s.ProductId.ToMetadataKey().Contains(pdi.Id.MetadataKey)).ToList();
                                if (sigList.Count > 0)
                                {
                                    pdi.StatusImage = "../Resources/certificate.ico";
                                    pdi.AreSignaturesMissing = false;
                                }
                                else
                                {
                                    pdi.AreSignaturesMissing = true;
                                }
                            }

                            // This lookup runs for every row, so its outcome sets the final flag;
                            // for example, when customSignatures is empty, every row ends with
                            // AreSignaturesMissing true.
                            var sig = customSignatures.Select(s => s).Where(s => s.ProductId.ToMetadataKey().Contains(pdi.Id.MetadataKey)).FirstOrDefault();
                            if (sig is not null)
                            {
                                pdi.StatusImage = "../Resources/certificate.ico";
                                pdi.AreSignaturesMissing = false;
                            }
                            else
                            {
                                pdi.AreSignaturesMissing = true;
                            }

                            if (pdi.Addon is not null)
                            {
                                GetSigStatus(pdi.Addon);
                            }
                        }

                    }
                    
                    break;
                }
            }
            }
            finally
            {
                // Runs even when resolution throws, so the page never stays in the loading state.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Leaving the page clears its state through Reset.
        /// </summary>
        public override void Standby() => Reset();

        /// <summary>
        /// Each package's add-on tree is built in parallel and appended under a lock, so the order
        /// of the result can differ from the order of packageInfos.
        /// </summary>
        private IList<PackageMetaInfoViewModel> BuildDisplayEntries(IPackageRepository packageRepository, List<PackageInfo> packageInfos) 
        {
            var result = new List<PackageMetaInfoViewModel>();
            var syncObject = new object();
            Parallel.ForEach(packageInfos, packageInfo => 
            {
                var metaInfo = LoadAddons(packageInfo, packageRepository);
                lock (syncObject)
                {
                    result.Add(metaInfo);
                }
            });


            // Builds a row for a package and, for each of its add-ons, a nested row built the same
            // way from the add-on's own id, version, flags and add-ons.
            PackageMetaInfoViewModel LoadAddons(PackageInfo packageInfo, IPackageRepository packageRepository)
            {
                var metaInfoViewModel = new PackageMetaInfoViewModel(packageInfo);
                foreach (var addon in packageInfo.Addons)
                {
                    metaInfoViewModel.Addon = LoadAddons(new PackageInfo(addon.Id, addon.Version, addon.IsDefault, addon.IsOptional, addon.AddOns), packageRepository);
                }

                return metaInfoViewModel;
            }

            return result;
        }

        private void ResolveModulePackages(ArtifactId<PackageKey, SemanticVersion> packageId, List<PackageInfo> resolvedPackageReferences)
        {
            // A package whose key already appears in any existing installation is neither added
            // nor treated as an error.
            if (installationTarget.Installations.Any(target => target.Packages.Any(p => p.PackageKey.Equals(packageId.Key))))
            {
                return;
            }

            // Otherwise the package must be appended to the list; a false result means it cannot
            // be resolved.
            if (TryAppendPackageToLookupContext(packageId, resolvedPackageReferences))
            {
                return;
            }

            throw new InvalidOperationException($"Unable to resolve package {packageId}");
        }
    }
}
