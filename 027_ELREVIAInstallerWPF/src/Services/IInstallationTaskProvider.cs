using System.Collections.Generic;
using System.Threading;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Provides installation processes with UI feedback.
    /// </summary>
    public interface IInstallationTaskProvider
    {
        /// <summary>
        /// The task the installation progress page shows.
        /// </summary>
        ObservableTask? Current { get; set; }

        /// <summary>
        /// Creates a task to download packages.
        /// </summary>
        ObservableTask DownloadPackages(string channel, PackageInfo[] packages, string targetFolder);
        /// <summary>
        /// Creates a task to install packages, showing process feedback and result messages.
        /// </summary>
        ObservableTask InstallPackages(PackageInfo[] packages, IInstallationInfo target, IEnumerable<string> targetProfiles);

        (ObservableTask DownloadPackages, ObservableTask InstallPackages) DownloadAndInstallPackage(
            string channel,
            PackageInfo packageInfo,
            Installation? targetInstallation,
            IEnumerable<string>? targetProfiles,
            SemaphoreSlim? downloadSemaphore,
            SemaphoreSlim? installSemaphore);
        /// <summary>
        /// Resolves and installs the dependency closure; a null channel means the configured
        /// channels are used.
        /// </summary>
        ObservableTask ResolveAllDependencies(Installation? target, IList<PackageInfo> packages, ILocalPackageHandler packageHandler, string? channel = null);

        /// <summary>
        /// Creates a task that makes a new installation of the setup version with the add-ons (by number), named <paramref name="name"/>.
        /// </summary>
        ObservableTask CreateInstall(IProductKey setup, IProductId version, int[] addOns, string name);

        /// <summary>
        /// A failed task that reports <paramref name="exception"/>.
        /// </summary>
        ObservableTask CreateFailure(string name, Exception exception);
    }
}
