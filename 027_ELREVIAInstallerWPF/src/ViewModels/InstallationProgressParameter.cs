/*
 * Carries what an installation progress step needs: the channel, the packages to install, the
 * target installation, whether the package manager is updated, and the package signatures already
 * accepted.
 */
using System.Collections.Generic;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class InstallationProgressParameter
    {
        public string? Channel { get; set; }
        public List<PackageInfo>? PackagesToInstall { get; set; }
        public Installation? TargetInstallation { get; set; }
        public bool UpdatePackageManager { get; set; }
        
        public AcceptedPackageSignature[]? AcceptedPackageSignatures { get; set; }
    }
}
