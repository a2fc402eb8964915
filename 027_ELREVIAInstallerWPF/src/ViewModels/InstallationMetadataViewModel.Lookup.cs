using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class InstallationMetadataViewModel
    {
        /// <summary>Empties the page: no packages, nothing to accept.</summary>
        private void Reset()
        {
            packagesToInstall = Array.Empty<PackageInfo>();
            PackageDisplayInformations = new List<PackageMetaInfoViewModel>();
            RequireLicenseAccepted = false;
            AreSignaturesMissing = false;
            IsLicenseAccepted = false;
            IgnoreMissingSignatures = false;
        }

        /// <summary>
        /// Adds the package and, before it, the packages it needs (not optional) to the list; false when
        /// the package or one of them is in no repository of the channel.
        /// </summary>
        private bool TryAppendPackageToLookupContext(ArtifactId<PackageKey, SemanticVersion> packageId, List<PackageInfo> resolvedPackageReferences)
        {
            if (resolvedPackageReferences.Any(p => p.PackageKey.Equals(packageId.Key)))
                return true;
            var package = new PackageInfo(packageId) { Source = localPackageHandler.Channel };
            try
            {
                foreach (var dependency in localPackageHandler.GetDependencies(package, null))
                    if (!TryAppendPackageToLookupContext(dependency.Id, resolvedPackageReferences))
                        return false;
            }
            catch (KeyNotFoundException)
            {
                return false;
            }
            resolvedPackageReferences.Add(package);
            return true;
        }
    }
}
