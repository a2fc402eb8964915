using System.CommandLine.IO;
using Deployment.Repository.IO;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Download;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Infastructure;

/// <summary>How packages are downloaded. Certificate validation concerns server repositories: the configured ones are local folders.</summary>
public sealed class PackageDownload : IConfiguredDownload
{
    public bool SkipServerValidation { get; set; }
    public string? AdditionalDestination { get; set; }
}

public sealed class DownloadManager
{
    public PackageDownload Download { get; } = new();
    public PackageDownload ContentDownload { get; } = new();
}

public static class DownloadHelpers
{
    /// <summary>The folder of the default offline repository, which keeps the downloaded add-on packages.</summary>
    public static string NugetCacheFolder => Path.Combine(Path.GetTempPath(), "ELREVIA", "packages");

    public static HttpClient HttpService(ILogger logger) => new();

    public static DownloadManager PackageManager(OfflineRepository repository, string? citation, ILogger logger) => new();

    /// <summary>
    /// Downloads the newest version (at least the given one) of each add-on from the package repositories of the
    /// channel and generation of the installation in <paramref name="destination"/> into the offline repository,
    /// unless it is there already, and puts it into <paramref name="additionalDestination"/>; false when one is in no repository.
    /// </summary>
    public static async Task<bool> InstallPackages(OfflineRepository repository, IEnumerable<PackageId> packageIds, string destination, string additionalDestination, IStandardStreamWriter output, bool skipServerValidation)
    {
        var factory = PackageInstallServices.Of(repository).Factory;
        var installation = factory.Open(destination);
        foreach (var id in packageIds)
        {
            var package = factory.GetDownloadableAddOns([id], installation.Setup.ProductId, true).FirstOrDefault();
            if (package is null)
            {
                output.WriteLine($"Add-on {id.Key} is in no package repository of channel '{installation.Channel}'.");
                return false;
            }
            var cached = Path.Combine(repository.Folder, $"{package.Id}.{package.Version}.package");
            if (!File.Exists(cached))
            {
                using var download = await package.Repository.Repository.GetContentAsync(package.Key, package.Version).ConfigureAwait(false)
                                     ?? throw new InvalidOperationException($"Add-on {package.Key} {package.Version} could not be read.");
                await File.WriteAllBytesAsync(cached, Installation.ReadAddOn(package.Repository.Repository.PackageHandler, download).Content).ConfigureAwait(false);
            }
            File.Copy(cached, Path.Combine(Directory.CreateDirectory(additionalDestination).FullName, Path.GetFileName(cached)), true);
            output.WriteLine($"Add-on {package.Key} {package.Version} downloaded.");
        }
        return true;
    }
}

public static class InstallationScriptWriter
{
    public const string FileName = "deployment.json";

    /// <summary>Writes the installation's deployment data (name, product, version, channel, start arguments, add-on packages); false without an installation or when the file exists and is not to be overwritten.</summary>
    public static async Task<bool> CreateDeploymentDataAsync(OfflineRepository repository, string installationDirectory, bool overwrite)
    {
        var file = Path.Combine(installationDirectory, FileName);
        if (!InstallationFactory.IsInstallation(installationDirectory) || File.Exists(file) && !overwrite) return false;
        var installation = PackageInstallServices.Of(repository).Factory.Open(installationDirectory);
        await File.WriteAllTextAsync(file, JsonConvert.SerializeObject(installation.GetInstallationInformation(), Formatting.Indented)).ConfigureAwait(false);
        return true;
    }
}
