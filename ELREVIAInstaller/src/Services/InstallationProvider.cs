using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search;
using Deployment.Search.Package;
using Deployment.Search.Package.SearchCriteria;
using ELREVIA.Installer.Services.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace ELREVIA.Installer.Services;

public static class PackageRepository
{
    /// <summary>The channel of the public repositories, used when no channel is given.</summary>
    public const string OnlineChannel = "stable";
}

/// <summary>The package repositories of the configured channels, with their search index.</summary>
public interface IInstallationProvider
{
    /// <summary>Brings the search indexes up to the repositories; true when new package versions were found.
    /// The certificate options concern server repositories: the configured ones are local folders.</summary>
    Task<bool> Update(IProgress<RepositoryProgressInfo> progress, int longProcessLines, string? thumbprint, bool skipCertValidation, bool interactive);
    PackageSession GetOrCreate(string name, string channel, IProgress<RepositoryProgressInfo> progress, uint longProcessLines);

    /// <summary>Opens the package session of a new installation's channel, so that its add-ons can be listed at once.</summary>
    Task<bool> AfterInstallationCreatedAsync(Models.Installation installation, CancellationToken cancellationToken) =>
        Task.Run(() => GetOrCreate(installation.Id.Location, installation.Channel ?? PackageRepository.OnlineChannel, new Progress<RepositoryProgressInfo>(), 0) is not null, cancellationToken);
}

public sealed record PackageSession(string Name, ChannelPackageRepository PackageRepository);

public sealed class InstallationProvider(InstallerContext context) : IInstallationProvider
{
    private readonly ConcurrentDictionary<string, ChannelPackageRepository> _repositories = new(StringComparer.OrdinalIgnoreCase);

    public PackageSession GetOrCreate(string name, string channel, IProgress<RepositoryProgressInfo> progress, uint longProcessLines) =>
        new(name, Repository(channel, progress, out _));

    public Task<bool> Update(IProgress<RepositoryProgressInfo> progress, int longProcessLines, string? thumbprint, bool skipCertValidation, bool interactive)
    {
        var added = false;
        foreach (var channel in context.PackageRepositories.Select(r => r.Channel ?? PackageRepository.OnlineChannel).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Repository(channel, progress, out var created);
            added |= created;
        }
        return Task.FromResult(added);
    }

    private ChannelPackageRepository Repository(string channel, IProgress<RepositoryProgressInfo> progress, out bool added)
    {
        var isNew = false;
        var repository = _repositories.GetOrAdd(channel, c => { isNew = true; return new ChannelPackageRepository(context.PackageRepositories, c); });
        added = isNew && repository.Crawl(progress);
        return repository;
    }
}

/// <summary>The package repositories of one channel and 024's search index over them (kept in the temp folder).</summary>
public sealed class ChannelPackageRepository
{
    private readonly IReadOnlyList<IPackageRepository> _repositories;
    private readonly LocalPackageSearchCrawler _crawler;

    internal ChannelPackageRepository(IEnumerable<ChannelRepository<IPackageRepository>> all, string channel)
    {
        var collection = new Collection();
        _repositories = all.Where(r => r.Serves(channel)).Select(r => r.Repository).ToList();
        foreach (var r in _repositories) collection.List.Add(r);
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppContext.BaseDirectory + "|" + channel + "|" + string.Join('|', _repositories.Select(r => r.Name)))))[..16];
        var db = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ELREVIA", "search")).FullName, name + ".db");
        _crawler = new LocalPackageSearchCrawler(collection, Options.Create(new LocalSearchCrawlerOptions()),
            new PackageSearchDbContextProvider(new DbContextOptionsBuilder().UseSqlite($"Data Source={db}").Options), new InstallerEnvironment());
    }

    public IArtifactHandler<PackageKey, SemanticVersion> ArtifactHandler => PackageHandler.Bare;

    public IReadOnlyList<(PackageKey Key, SemanticVersion Version, string Repository)> GetPackages(PackageSearchCriteria criteria) =>
        _repositories.SelectMany(r => new LocalPackageSearchService(r.Name, _crawler).SearchAsync(criteria).GetAwaiter().GetResult().Select(a => (a.Key, a.Version, r.Name))).ToList();

    /// <summary>Indexes the repositories' current content; true when the index holds more package versions than before.</summary>
    internal bool Crawl(IProgress<RepositoryProgressInfo> progress)
    {
        var before = GetPackages(new PackageSearchCriteria()).Count;
        _crawler.CrawlAsync().GetAwaiter().GetResult();
        return GetPackages(new PackageSearchCriteria()).Count > before;
    }

    private sealed class Collection : RepositoryCollectionBase<IPackageRepository, PackageKey, SemanticVersion>, IPackageRepositoryCollection { }
}
