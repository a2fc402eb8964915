/*
 * Reads the repository entries from configuration and turns each one into a repository tagged with
 * its channel and product. Setup entries become folder repositories, and package entries become
 * repositories over file-system storage. Read drops entries without a path and resolves relative
 * paths against the program folder. The setup provider builds its list as soon as it is
 * configured. The package provider waits until its list is first requested, and Add appends to
 * that list afterwards. Before Configure, both providers return an empty list.
 */
using Deployment.Repository.Package;
using Deployment.Repository.Package.Source;
using Deployment.Repository.Setup;
using Deployment.Storage.FileSystem;
using Deployment.Storage.InMemory;
using Microsoft.Extensions.Configuration;

namespace ELREVIA.Installer.Services.Repositories;

/// <summary>One configured repository, the channel it serves and (add-ons) the product generation it is for.</summary>
public sealed record ChannelRepository<TRepository>(TRepository Repository, string Name, bool IsPublic, string? Channel, string? Product)
{
    /// <summary>Serves the channel; a repository without a channel serves all.</summary>
    public bool Serves(string? channel) => Channel is null || string.Equals(Channel, channel, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Settings of one repository in the section "Installer:SetupRepositories" or "Installer:PackageRepositories".</summary>
public sealed class RepositorySettings
{
    public string? Name { get; set; }
    public string? Path { get; set; }
    public string? Channel { get; set; }
    public string? Product { get; set; }
    /// <summary>
    /// An entry that does not set IsPublic counts as public.
    /// </summary>
    public bool IsPublic { get; set; } = true;

    /// <summary>
    /// Each child section is bound to a settings object, and entries with a null or empty Path are
    /// skipped. A relative path is resolved against the program folder; for example, "setups" with
    /// the program in C:\App\ becomes C:\App\setups. Absolute paths stay as they are.
    /// </summary>
    internal static IEnumerable<(RepositorySettings Settings, string Root)> Read(IConfiguration configuration, string section) =>
        configuration.GetSection(section).GetChildren().Select(c => c.Get<RepositorySettings>()!)
            .Where(s => !string.IsNullOrEmpty(s.Path))
            .Select(s => (s, System.IO.Path.GetFullPath(s.Path!, AppContext.BaseDirectory)));
}

/// <summary>The local setup repositories named in the settings file.</summary>
public sealed class SetupRepositoryProvider : ISetupRepositoryProvider
{
    /// <summary>
    /// The list stays empty until Configure runs, and each Configure call replaces it as a whole.
    /// </summary>
    private IReadOnlyList<ChannelRepository<ISetupRepository>> _repositories = Array.Empty<ChannelRepository<ISetupRepository>>();

    public void Configure(IConfiguration configuration)
    {
        // All repositories built in one Configure call share this one environment.
        var environment = new InstallerEnvironment();
        // A repository without a name is named after its full root path. ToList builds the list
        // once, so every call to GetReadOnlyService returns the same instances.
        _repositories = RepositorySettings.Read(configuration, "Installer:SetupRepositories")
            .Select(r => new ChannelRepository<ISetupRepository>(new LocalSetupRepository(r.Settings.Name ?? r.Root, r.Settings.IsPublic, r.Root, environment),
                r.Settings.Name ?? r.Root, r.Settings.IsPublic, r.Settings.Channel, r.Settings.Product)).ToList();
    }

    public IReadOnlyList<ChannelRepository<ISetupRepository>> GetReadOnlyService() => _repositories;
}

/// <summary>The local package (add-on) repositories named in the settings file, each a folder of packages (003's layout).</summary>
public sealed class PackageRepositoryProvider : IPackageRepositoryProvider
{
    /// <summary>
    /// This starts as an already-evaluated empty list, so reading it before Configure gives no
    /// repositories.
    /// </summary>
    private Lazy<IReadOnlyList<ChannelRepository<IPackageRepository>>> _repositories = new(Array.Empty<ChannelRepository<IPackageRepository>>());

    /// <summary>The repositories are opened on first use, so that commands without add-ons do not need their folders.</summary>
    public void Configure(IConfiguration configuration) => _repositories = new(() =>
    {
        var environment = new InstallerEnvironment();
        // This runs once, on the first read of the lazy value, and the entries are then handled in
        // configuration order.
        return RepositorySettings.Read(configuration, "Installer:PackageRepositories")
            .Select(r =>
            {
                var storage = new FileSystemStorage(new FileSystemStorageConfiguration { FileSystem = environment.FileSystem, RootDirectory = r.Root });
                // Initialization blocks here because the lazy factory is synchronous; a failure
                // surfaces from the first GetReadOnlyService call.
                storage.InitializeAsync().GetAwaiter().GetResult();
                // Each repository gets a fresh in-memory storage of its own next to its folder
                // storage.
                IPackageRepository repository = new LocalPackageRepository(r.Settings.Name ?? r.Root, r.Settings.IsPublic, storage, new InMemoryStorage(), environment);
                return new ChannelRepository<IPackageRepository>(repository, r.Settings.Name ?? r.Root, r.Settings.IsPublic, r.Settings.Channel, r.Settings.Product);
            }).ToList();
    });

    /// <summary>
    /// The first call opens every configured folder.
    /// </summary>
    public IReadOnlyList<ChannelRepository<IPackageRepository>> GetReadOnlyService() => _repositories.Value;

    /// <summary>
    /// Registers a package folder for one channel at run time. The folder is created if it is
    /// missing, and the repository is named after the channel and is not public.
    /// </summary>
    public IPackageRepository Add(PackageRepositoryLocation location)
    {
        var environment = new InstallerEnvironment();
        // CreateDirectory also returns existing folders, so the storage root is always the full
        // path of a folder that now exists.
        var storage = new FileSystemStorage(new FileSystemStorageConfiguration { FileSystem = environment.FileSystem, RootDirectory = Directory.CreateDirectory(location.Location.LocalPath).FullName });
        storage.InitializeAsync().GetAwaiter().GetResult();
        IPackageRepository repository = new LocalPackageRepository(location.Channel, false, storage, new InMemoryStorage(), environment);
        // Reading Value first opens the configured repositories, so the new one is placed after
        // them. Adding the same location twice gives two entries.
        var repositories = _repositories.Value.Append(new ChannelRepository<IPackageRepository>(repository, location.Channel, false, location.Channel, null)).ToList();
        // Replacing the lazy list with an already-evaluated one makes later GetReadOnlyService
        // calls include the added repository.
        _repositories = new(repositories);
        return repository;
    }
}
