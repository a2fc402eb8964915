using System.CommandLine;
using System.CommandLine.IO;
using System.Runtime.CompilerServices;
using Deployment.Repository;
using Deployment.Repository.IO;
using Deployment.Search.Package.SearchCriteria;
using ELREVIA.Installer.Infastructure;
using ELREVIA.Installer.Infastructure.Errors;
using ELREVIA.Installer.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Installer.Services;

/// <summary>What an installation from the repositories is to contain, and where it goes.</summary>
public sealed class SearchCriteria
{
    public string? DestinationFolder { get; set; }
    /// <summary>The setup version "generation[.patch.hotfix.build]", e.g. "3.5.19.0.0".</summary>
    public string? ProductId { get; set; }
    /// <summary>Set for an installation without an additional folder: checks that the installation's setup has one.</summary>
    public Func<Installation, string, IConsole, Task<int>>? KindOfInstallation { get; set; }
    /// <summary>The numbers of the add-ons to put into the installation.</summary>
    public IEnumerable<int>? AddOnIds { get; set; }
    public string? InstallationPath { get; set; }
    internal SetupArtifact? Setup { get; set; }
}

public sealed record InstallationInfo(Installation Installation);

public sealed class PackageInstallOptions
{
    public ILogger Logger { get; set; } = NullLogger.Instance;
    /// <summary>Asks a yes/no question.</summary>
    public Func<string, bool>? ShowPrompt { get; set; }
    /// <summary>Asks for a file (title, filter).</summary>
    public Func<string, string, FileInfo?>? OpenFileDialog { get; set; }
    public HttpClient? Http { get; set; }
    public string? Citation { get; set; }
    public DownloadManager? Manager { get; set; }
    public IReadOnlyList<GuidAndVersion>? Plugins { get; set; }
    public IReadOnlyList<GuidAndVersion>? Types { get; set; }
}

/// <summary>The installations of the known folders and the one in the offline repository's root folder (the target directory).</summary>
public sealed class InstallationManager(InstallationFactory factory, OfflineRepository repository)
{
    public IEnumerable<Installation> Installations() => factory.FindInKnownDirectories()
        .Concat(repository.RootFolder is { } root && InstallationFactory.IsInstallation(root) ? [factory.Open(Path.GetFullPath(root))] : [])
        .DistinctBy(i => i.Id.Location);
}

/// <summary>The services that install from the configured repositories into the target of an offline repository.</summary>
public sealed class PackageInstallServices
{
    private static readonly ConditionalWeakTable<OfflineRepository, PackageInstallServices> OfRepository = new();

    private PackageInstallServices(InstallationFactory factory, OfflineRepository repository, PackageInstallOptions options)
    {
        Factory = factory;
        Options = options;
        InstallationManager = new InstallationManager(factory, repository);
    }

    public PackageInstallOptions Options { get; }
    public ILogger Logger => Options.Logger;
    public InstallationManager InstallationManager { get; }
    internal InstallationFactory Factory { get; }

    /// <summary>The services over the repositories of the current installer services (see <see cref="InstallerServices.Current"/>).</summary>
    public static PackageInstallServices DefaultServices(OfflineRepository repository, Action<PackageInstallOptions> configure)
    {
        var options = new PackageInstallOptions();
        configure(options);
        var factory = InstallerServices.Current?.Services.GetInstallationFactory() ?? throw new InvalidOperationException("No installer services are set up.");
        var services = new PackageInstallServices(factory, repository, options);
        OfRepository.AddOrUpdate(repository, services);
        return services;
    }

    internal static PackageInstallServices Of(OfflineRepository repository) =>
        OfRepository.TryGetValue(repository, out var services) ? services : throw new InvalidOperationException("The offline repository has no install services.");
}

public static class PackageInstallationService
{
    /// <summary>
    /// Picks the setup of the criteria's product id (an error when none suits). False when there is nothing to
    /// install: no setup, no add-ons, and (with <paramref name="requireChange"/>) an installation in the target already.
    /// </summary>
    public static Task<bool> AddStartOptions(FileInfo target, OfflineRepository repository, IStandardStreamWriter output, SearchCriteria criteria, bool requireChange)
    {
        if (criteria.ProductId is not null)
        {
            criteria.Setup = PackageInstallServices.Of(repository).Factory.FindSetup(new PatchId(criteria.ProductId));
            output.WriteLine($"Setup {criteria.Setup.PatchId} from repository {criteria.Setup.Repository.Name}.");
        }
        return Task.FromResult(criteria.Setup is not null || criteria.AddOnIds?.Any() == true || !requireChange || !InstallationFactory.IsInstallation(target.FullName));
    }

    /// <summary>
    /// Creates the installation of the criteria's setup (or of the setup folder/file <paramref name="sourceFile"/>) with its add-ons
    /// in the target directory; without a setup, the installation already in the target directory.
    /// </summary>
    public static async Task<InstallationInfo> CreateInstallationAsync(OfflineRepository repository, string targetDirectory, string installationName, SearchCriteria criteria,
        string? sourceFile, bool skipCertValidation, IStandardStreamWriter output)
    {
        var services = PackageInstallServices.Of(repository);
        var setup = sourceFile is not null ? SetupInstallationService.FromDirectory(Directory.Exists(sourceFile) ? new DirectoryInfo(sourceFile) : new FileInfo(sourceFile).Directory!)
            : criteria.Setup ?? (criteria.ProductId is null ? null : services.Factory.FindSetup(new PatchId(criteria.ProductId)));
        if (setup is null)
            return new(WithAdditionalFolder(services, InstallationFactory.IsInstallation(targetDirectory) ? services.Factory.Open(targetDirectory) : throw new DeploymentException(Error.InstallationDirectoryDoesNotExist, null)));
        var addOns = (criteria.AddOnIds ?? []).Concat(Completion(services, setup.Repository.Channel)).Distinct().ToList();
        var pending = await services.Factory.CreateAsync(setup, InstallationLocation.FromCustomFolder(new DirectoryInfo(targetDirectory)), addOns, o => o.Name = installationName).ConfigureAwait(false);
        if (criteria.KindOfInstallation is { } kind && await kind(new Installation(services.Factory, pending.Directory, pending.Description), installationName, new SystemConsole()).ConfigureAwait(false) != 0)
            throw new OperationCanceledException($"The installation {installationName} is not created.");
        if (Directory.Exists(pending.Directory) && Directory.EnumerateFileSystemEntries(pending.Directory).Any() && !InstallationFactory.IsInstallation(pending.Directory)
            && services.Options.ShowPrompt?.Invoke($"The folder '{pending.Directory}' is not empty. Install into it?") != true)
            throw new OperationCanceledException($"The installation into '{pending.Directory}' was cancelled.");
        output.WriteLine($"Creating the installation {installationName} of {setup.PatchId} in {pending.Directory}.");
        pending.Create(null);
        return new(WithAdditionalFolder(services, services.Factory.Open(pending.Directory)));
    }

    /// <summary>The installation, with the download's additional destination (when one is configured) as its additional folder.</summary>
    private static Installation WithAdditionalFolder(PackageInstallServices services, Installation installation)
    {
        if (services.Options.Manager?.Download.AdditionalDestination is { } folder)
        {
            installation.Description.AdditionalFolder = folder;
            installation.Save();
        }
        return installation;
    }

    /// <summary>The add-ons whose packages in the channel provide the options' plug-ins and types (completion); an error for one that none provides.</summary>
    private static IEnumerable<int> Completion(PackageInstallServices services, string? channel)
    {
        var criteria = InstallationTarget.PlugInCriteria(services.Options.Types ?? [], services.Options.Plugins ?? []);
        if (criteria.Count == 0) return [];
        channel ??= PackageRepository.OnlineChannel;
        var packages = new InstallationProvider(services.Factory.Context).GetOrCreate(channel, channel, new Progress<RepositoryProgressInfo>(), 0).PackageRepository;
        return criteria.Select(c => packages.GetPackages(new PackageSearchCriteria { PlugIns = [c] }).Select(p => int.TryParse(p.Key.Id2, out var n) ? n : (int?)null).FirstOrDefault(n => n is not null)
            ?? throw new InvalidOperationException($"No add-on of channel '{channel}' provides the plug-in or type {c.Guid ?? c.Types.First().Guid}.")).ToList();
    }
}
