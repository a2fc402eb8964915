/*
 * Builds package repositories from configuration and checks what each kind exposes over the same
 * packages. Reduced filters by key and version range, redirected serves another key's content,
 * combined merges its sources, and cached keeps what it reads in its own storage. A proxy mirrors
 * a local repository on each scheduler run. The assertions expect FillAsync to leave Tools at
 * 1.0.0 and 2.0.0 and Other at 1.0.0. Every repository reads one shared local repository, which is
 * filled only after the collection is built.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Source;
using Deployment.Repository.Package.Virtual;
using Deployment.Repository.Virtual;
using Deployment.Storage.InMemory;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Configuration;
using Xunit;
using static Deployment.Repository.Tests.TestPackages;

namespace Deployment.Repository.Tests;

public class VirtualPackageRepositoryTests
{
    /// <summary>
    /// Keeps the last updater it is given and never runs it itself, so the test decides when each
    /// update run happens; the name and interval are dropped.
    /// </summary>
    private sealed class RecordingScheduler : IUpdateScheduler
    {
        public Func<CancellationToken, Task>? Updater;
        public void RegisterUpdater(string name, TimeSpan interval, Func<CancellationToken, Task> updater) => Updater = updater;
    }

    /// <summary>
    /// Each setting is split at '=' and only the second part becomes the value, so a value must not
    /// contain '='. A repeated key makes ToDictionary throw.
    /// </summary>
    private static IConfiguration Config(params string[] settings) => new ConfigurationBuilder()
        .AddInMemoryCollection(settings.Select(s => s.Split('=')).ToDictionary(p => p[0], p => (string?)p[1])).Build();

    /// <summary>
    /// Versions are sorted as strings, not as versions: "10.0.0" would come before "2.0.0". That is
    /// harmless for the single-digit versions used here.
    /// </summary>
    private static async Task<string[]> VersionsAsync(IPackageRepository repository, PackageKey key) =>
        (await repository.EnumerateVersions(key).ToList()).Select(id => id.Version.ToString()).OrderBy(v => v).ToArray();

    [Fact]
    public async Task BuildsReducedRedirectedCombinedAndCachedRepositoriesFromConfiguration()
    {
        // local is the one repository without isPublic. reduced keeps only Tools below 1.5.0.
        // redirected serves Tools 2.0.0 when Other is asked for. combined merges reduced and
        // redirected. cached copies into the cache storage. hiding drops Tools from 1.5.0 on and
        // lets everything else through.
        var configuration = Config(
            "storages:0:name=src", "storages:0:kind=InMemory", "storages:1:name=meta", "storages:1:kind=InMemory", "storages:2:name=cache", "storages:2:kind=InMemory",
            "packagerepositories:0:name=local", "packagerepositories:0:kind=Local", "packagerepositories:0:storage=src", "packagerepositories:0:metadataStorage=meta",
            "packagerepositories:1:name=reduced", "packagerepositories:1:kind=Reduced", "packagerepositories:1:isPublic=true", "packagerepositories:1:sourceRepository=local",
            "packagerepositories:1:positiveMatch=true", "packagerepositories:1:predicates:0:key=Tools", "packagerepositories:1:predicates:0:versionTo=1.5.0",
            "packagerepositories:2:name=redirected", "packagerepositories:2:kind=Redirected", "packagerepositories:2:isPublic=true", "packagerepositories:2:sourceRepository=local",
            "packagerepositories:2:redirections:0:sourceKey=Other", "packagerepositories:2:redirections:0:targetKey=Tools", "packagerepositories:2:redirections:0:targetVersion=2.0.0",
            "packagerepositories:3:name=combined", "packagerepositories:3:kind=Combined", "packagerepositories:3:isPublic=true",
            "packagerepositories:3:sourceRepositories:0=reduced", "packagerepositories:3:sourceRepositories:1=redirected",
            "packagerepositories:4:name=cached", "packagerepositories:4:kind=Cached", "packagerepositories:4:isPublic=true", "packagerepositories:4:sourceRepository=local", "packagerepositories:4:cacheStorage=cache",
            "packagerepositories:5:name=hiding", "packagerepositories:5:kind=Reduced", "packagerepositories:5:isPublic=true", "packagerepositories:5:sourceRepository=local",
            "packagerepositories:5:positiveMatch=false", "packagerepositories:5:predicates:0:key=Tools", "packagerepositories:5:predicates:0:versionFrom=1.5.0");
        await using var collection = new PackageRepositoryCollection(configuration, b => b.UseInMemory(), new TestEnvironment());
        // local, set up without isPublic, is expected to be missing from the listed names.
        Assert.Equal(new[] { "cached", "combined", "hiding", "redirected", "reduced" }, (await collection.GetRepositoryNamesAsync()).Order());
        var repositories = new Dictionary<string, IPackageRepository>();
        foreach (var name in await collection.GetRepositoryNamesAsync()) repositories[name] = (await collection.GetRepositoryAsync(name))!;
        // local is not listed, so it is reached through reduced's associated repositories; Single
        // also requires reduced to wrap exactly one.
        var local = (LocalPackageRepository)repositories["reduced"].GetAssociatedRepositories().Single();
        // Filled only now, so the assertions below need the virtual repositories to read their
        // source when asked, not when built.
        await FillAsync(local.Storage);

        var reduced = repositories["reduced"];
        Assert.Equal(new[] { "Tools" }, (await reduced.EnumerateKeys().ToList()).Select(k => k.Id2));
        Assert.Equal(new[] { "1.0.0" }, await VersionsAsync(reduced, Tools));
        // A version outside the predicate's range is refused with an exception rather than
        // returned as null.
        await Assert.ThrowsAsync<RepositoryNoSuchArtifactException>(() => reduced.GetContentAsync(Tools, V("2.0.0")));
        // A negative match that hides only Tools' newer versions still lists the key.
        var hiding = repositories["hiding"];
        Assert.Equal(new[] { "Other", "Tools" }, (await hiding.EnumerateKeys().ToList()).Select(k => k.Id2).Order());
        Assert.Equal(new[] { "1.0.0" }, await VersionsAsync(hiding, Tools));

        // The content asked for as Other 1.0.0 must carry the manifest of Tools, the redirection's
        // target.
        using (var redirected = await repositories["redirected"].GetContentAsync(Other, V("1.0.0")))
            Assert.Equal(Tools, local.PackageHandler.GetPackageManifest(redirected!).Key);

        var combined = repositories["combined"];
        // reduced contributes only 1.0.0, so 2.0.0 has to come through redirected, which passes
        // local's packages through.
        Assert.Equal(new[] { "1.0.0", "2.0.0" }, await VersionsAsync(combined, Tools));
        using (var content = await combined.GetContentAsync(Tools, V("2.0.0")))
            Assert.Equal(V("2.0.0"), local.PackageHandler.GetPackageManifest(content!).Version);

        var cached = repositories["cached"];
        // The second read must return the same ETag. The single object in the cache storage shows
        // that both reads used one cached copy.
        using (var first = await cached.GetContentAsync(Other, V("1.0.0")))
        using (var second = await cached.GetContentAsync(Other, V("1.0.0")))
            Assert.Equal(first!.ETag, second!.ETag);
        Assert.Single(await cached.GetAssociatedStorages().Single().EnumerateObjects().ToList());
    }

    [Fact]
    public async Task InvalidRepositoryConfigurationKeepsItsCause()
    {
        // A Local repository with no storage set.
        var builder = new PackageRepositoryBuilder(Config("packagerepositories:0:name=local", "packagerepositories:0:kind=Local"), new TestEnvironment());
        // The builder is expected to wrap the cause, whose message is checked on the inner
        // exception.
        var ex = await Assert.ThrowsAsync<System.Configuration.ConfigurationErrorsException>(() => builder.BuildAsync());
        Assert.Equal("Storage is missing.", ex.InnerException!.Message);
    }

    [Fact]
    public async Task ProxyMirrorsItsSourceWithBrowseData()
    {
        var environment = new TestEnvironment();
        // The source reads from the filled storage and keeps its metadata in a fresh in-memory
        // storage.
        var source = new LocalPackageRepository("local", true, await FillAsync(), new InMemoryStorage(), environment);
        var proxyStorage = new InMemoryStorage();
        await proxyStorage.InitializeAsync();
        var scheduler = new RecordingScheduler();
        var proxy = new ProxyPackageRepository("proxy", true, source, proxyStorage, TimeSpan.FromMinutes(5), environment, scheduler);
        // Reads keys and versions through the proxy and shares the proxy's storage.
        var cachedKeys = new CachedKeysAndVersionsPackageRepository("keys", true, proxy, proxyStorage, TimeSpan.FromMinutes(5), environment);

        // FirstAsync().ToTask() subscribes at once, before the run starts, so the run's
        // notification cannot be missed.
        var updated = proxy.WhenUpdated.FirstAsync().ToTask();
        await scheduler.Updater!(CancellationToken.None);
        var result = await updated;
        // The three artifacts are Tools 1.0.0, Tools 2.0.0 and Other 1.0.0.
        Assert.Equal(3, result.AddedArtifacts.Count);
        Assert.True(proxy.IsInitialized());

        Assert.Equal(new[] { "1.0.0", "2.0.0" }, await VersionsAsync(proxy, Tools));
        Assert.Equal(new[] { "1.0.0", "2.0.0" }, await VersionsAsync(cachedKeys, Tools));
        using (var content = await proxy.GetContentAsync(Tools, V("2.0.0")))
            Assert.Equal(V("2.0.0"), proxy.PackageHandler.GetPackageManifest(content!).Version);

        using var browse = await proxy.GetBrowseDataAsync();
        var browseData = ArtifactBrowseDataHelper.Deserialize<PackageKey, Deployment.Repository.Versioning.SemanticVersion, PackageBrowseData>(browse!.OpenStream(), PackageBrowseData.RequiredJsonConverters)!;
        var tools = browseData.Single(c => c.Key!.Id2 == "Tools").Collection!;
        Assert.Equal(new[] { "Motion", "IO" }, tools.Single(b => b.Version == V("2.0.0")).Tags);
        Assert.Equal("Tools Paket", tools.First().Name!.GetLocalized(new System.Globalization.CultureInfo("de-DE")));
        Assert.IsType<Deployment.Repository.Package.Metadata.PlugIn>(tools.First().Components.Single().Items.Single());
        // Passing the ETag just received means nothing has changed, so no new browse data is
        // returned.
        Assert.Null(await proxy.GetBrowseDataAsync(browse.ETag));

        // a run whose pulls fail, as when the host stops during it, keeps what is mirrored
        updated = proxy.WhenUpdated.FirstAsync().ToTask();
        // The token is already cancelled when the run starts.
        await scheduler.Updater!(new CancellationToken(true));
        result = await updated;
        // The failures are reported in the update result instead of being thrown to the scheduler.
        Assert.NotEmpty(result.Exceptions);
        Assert.Empty(result.DeletedArtifacts);
        Assert.Equal(new[] { "1.0.0", "2.0.0" }, await VersionsAsync(proxy, Tools));
    }
}
