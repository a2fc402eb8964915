/*
 * Carries the input for a metadata overview: the packages or package files to inspect, the target
 * path, the channel, the repository and package ids, and whether dependency resolution is skipped.
 */
using System.Collections.Generic;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class MetadataOverviewParameter
    {
        public IEnumerable<PackageInfo>? PackagesToInstall { get; set; } = null!;
        public string? TargetInstallationPath { get; set; }
        public string? Channel { get; set; }
        public IEnumerable<string>? PackageFilePaths { get; set; }
        public bool SkipDependencyResolution { get; set; } = false;
        /// <summary>The repository the packages are taken from, and the packages asked for.</summary>
        public IPackageRepository PackageRepository { get; set; } = null!;
        /// <summary>
        /// Defaults to an empty sequence, so an unset list reads as no packages rather than null.
        /// </summary>
        public IEnumerable<ArtifactId<PackageKey, SemanticVersion>> PackageIds { get; set; } = [];
    }
}
