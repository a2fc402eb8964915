/*
 * Exercises package search end to end. IndexAsync stores two packages in memory, one with tags and
 * a plug-in assembly compiled at test time, wraps the storage in a local repository and crawls it
 * into a SQLite index in a fresh temporary folder. Most tests share that one crawl through a lazy
 * task and only read it. The test that alters storage runs its own IndexAsync. Local searches read
 * criteria from key/value pairs. The remote test routes the same criteria through a repository
 * server's search callback, and a stub setup repository shows that crawling setups leaves nothing
 * to find.
 */
using System.IO.Abstractions;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Source;
using Deployment.Repository.Server;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Deployment.Search;
using Deployment.Search.Package;
using Deployment.Search.Package.SearchCriteria;
using Deployment.Search.Setup;
using Deployment.Storage;
using Deployment.Storage.InMemory;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

/// <summary>
/// Environment handed to crawlers and repositories: real file system, no logging, the default Rx
/// scheduler, and HTTP clients left unchanged.
/// </summary>
internal sealed class TestEnvironment : IEnvironment
{
    public IFileSystem FileSystem { get; } = new FileSystem();
    public ILogger Logger => NullLogger.Instance;
    public IScheduler Scheduler => System.Reactive.Concurrency.Scheduler.Default;
    public void ConfigureHttpClient(HttpClient httpClient) { }
}

public class SearchTests
{
    /// <summary>
    /// The plug-in GUID is compiled into the test assembly and also used as a search value, so both
    /// must stay the same string.
    /// </summary>
    private const string PlugInGuid = "6f1d1a0e-5f0b-4a57-9d3c-1f2e3d4c5b6a";
    /// <summary>
    /// Lazy runs IndexAsync once for the whole class and caches the task, so every test awaiting it
    /// gets the same crawler, storage and repository. Tests using it must therefore not modify the
    /// storage.
    /// </summary>
    private static readonly Lazy<Task<(LocalPackageSearchCrawler, IStorage, IPackageRepository)>> Indexed = new(IndexAsync);

    /// <summary>
    /// A concrete package collection so a list of repositories can be handed to the package
    /// crawler.
    /// </summary>
    private class Packages : RepositoryCollectionBase<IPackageRepository, PackageKey, SemanticVersion>, IPackageRepositoryCollection { }

    /// <summary>
    /// A concrete setup collection, used in the same way for the setup crawler.
    /// </summary>
    private class Setups : RepositoryCollectionBase<ISetupRepository, SetupKey, SetupVersion>, ISetupRepositoryCollection { }

    /// <summary>
    /// Serves a fixed set of setup artifact ids. Keys are the distinct keys of those ids, versions
    /// are filtered by key, and every download request throws, so callers can only enumerate.
    /// </summary>
    private class SetupRepository(params ArtifactId<SetupKey, SetupVersion>[] setups) : RepositoryBase<SetupKey, SetupVersion>(new TestEnvironment(), false), ISetupRepository
    {
        public override string Name => "setups";
        public override bool IsPublic => true;
        /// <summary>
        /// Always reports itself initialized, so nothing has to be prepared before a crawl.
        /// </summary>
        protected override bool IsInitializedSelf => true;
        public override IObservable<SetupKey> EnumerateKeys() => setups.Select(s => s.Key).Distinct().ToObservable();
        public override IObservable<ArtifactId<SetupKey, SetupVersion>> EnumerateVersions(SetupKey key) => setups.Where(s => s.Key.Equals(key)).ToObservable();
        public override Task<RepositoryContentDownload?> GetContentAsync(SetupKey k, SetupVersion v, string? e, IProgress<RepositoryProgressInfo>? p, CancellationToken c, bool r) => throw new NotSupportedException();
        public override Task<RepositoryMetadataDownload?> GetMetadataAsync(SetupKey k, SetupVersion v, string? e, IProgress<RepositoryProgressInfo>? p, CancellationToken c, bool r) => throw new NotSupportedException();
        public override Task<RepositoryBrowseDataDownload?> GetBrowseDataAsync(string? e, IProgress<RepositoryProgressInfo>? p, CancellationToken c, bool r) => throw new NotSupportedException();
        public override IEnumerable<IStorage> GetAssociatedStorages() => [];
        public override IEnumerable<IRepository<SetupKey, SetupVersion>> GetAssociatedRepositories() => [];
        protected override IArtifactHandler<SetupKey, SetupVersion> CreateArtifactHandler(IEnvironment environment) => SetupHandler.Bare;
    }

    /// <summary>
    /// Each call creates a new temporary subdirectory, so every database file starts empty even
    /// when the same name is reused.
    /// </summary>
    private static DbContextOptions Database(string name) =>
        new DbContextOptionsBuilder().UseSqlite($"Data Source={Path.Combine(Directory.CreateTempSubdirectory("search").FullName, name)}").Options;

    /// <summary>
    /// A plug-in with one type, compiled with Roslyn; it declares the host attributes itself.
    /// </summary>
    private static byte[] PlugInDll()
    {
        // C is the namespace prefix of the attribute classes that the compiled source declares
        // itself.
        const string C = "PELTELOR.ElreVia.Core.Components.";
        // The source sets assembly-level plug-in GUID and title attributes and defines four
        // attribute classes with an optional string argument. It then defines Motion.Axis, which
        // implements Motion.IAxis and carries a type GUID, a system-interface name and a
        // released-class marker.
        var code = $"[assembly: {C}PlugInGuid(\"{PlugInGuid}\")] [assembly: System.Reflection.AssemblyTitle(\"Motion Control\")] namespace PELTELOR.ElreVia.Core.Components {{ " +
            string.Concat(new[] { "PlugInGuid", "TypeGuid", "SystemInterface", "ReleasedClass" }.Select(n => $"public class {n}Attribute : System.Attribute {{ public {n}Attribute(string s = null) {{}} }} ")) +
            $"}} namespace Motion {{ public interface IAxis {{}} [{C}TypeGuid(\"2c9e8f3a-1b4d-4e5f-8a7b-6c5d4e3f2a1b\"), {C}SystemInterface(\"Motion.IAxis\"), {C}ReleasedClass] public class Axis : IAxis {{}} }}";
        // Only the assembly that defines object is referenced, which is enough because the source
        // uses only System.Attribute and AssemblyTitle.
        var compilation = CSharpCompilation.Create("Motion.plugin", [CSharpSyntaxTree.ParseText(code)],
            [MetadataReference.CreateFromFile(typeof(object).Assembly.Location)], new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        using var stream = new MemoryStream();
        var result = compilation.Emit(stream);
        // A failed compile stops the test and shows the compiler diagnostics as the assertion
        // message.
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));
        return stream.ToArray();
    }

    /// <summary>
    /// The manifest fragment is placed inside the Package element after the two names. Extra
    /// entries take raw bytes, so binary files such as the plug-in DLL can be stored.
    /// </summary>
    private static byte[] Pack(string id2, string version, string manifest, params (string Name, byte[] Data)[] more)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in more.Prepend(("package.manifest", Encoding.UTF8.GetBytes(
                $"<Package><Id2>{id2}</Id2><Version>{version}</Version><Name>{id2} package</Name><Name Language=\"de\">{id2} Paket</Name>{manifest}</Package>"))))
                zip.CreateEntry(name, data);
        return ms.ToArray();
    }

    private static async Task<(LocalPackageSearchCrawler, IStorage, IPackageRepository)> IndexAsync()
    {
        var storage = new InMemoryStorage();
        await storage.InitializeAsync();
        await storage.CreateObjectAsync("tools/2.0.0/tools.package", new MemoryStream(Pack("Tools", "2.0.0",
            "<RequiredInstallerVersion>3.0.0</RequiredInstallerVersion><Vendor>ACME Motion</Vendor><Description>Axis control</Description><Copyright>(c) ACME</Copyright>",
            ("Tags", Encoding.UTF8.GetBytes("Motion\nIO")), ("bin/Motion.plugin.dll", PlugInDll()))));
        // Other 1.0.0 requires installer 5.0.0 and has no tags, description or plug-in, which is
        // what lets criteria single out Tools.
        await storage.CreateObjectAsync("other/1.0.0/other.package", new MemoryStream(Pack("Other", "1.0.0", "<RequiredInstallerVersion>5.0.0</RequiredInstallerVersion><Vendor>Other Inc</Vendor>")));
        var packages = new Packages();
        // The repository name "local" is what the index records as RepositoryName for every
        // package.
        packages.List.Add(new LocalPackageRepository("local", true, storage, new InMemoryStorage(), new TestEnvironment()));
        var crawler = new LocalPackageSearchCrawler(packages, Options.Create(new LocalSearchCrawlerOptions()), new PackageSearchDbContextProvider(Database("packages.db")), new TestEnvironment());
        await crawler.CrawlAsync();
        // The storage is returned as well, so a test can change the repository's objects and crawl
        // again.
        return (crawler, storage, packages.List.Single());
    }

    [Fact]
    public async Task Crawler_IndexesManifestTagsAndPlugIns()
    {
        var (crawler, _, _) = await Indexed.Value;
        using var db = crawler.CreateSearchDbProxy();
        // The Include/ThenInclude chain loads names, vendor, tags and the plug-in → type →
        // interface graph, so the assertions can walk navigation properties.
        var tools = db.Packages.Include(p => p.Name).Include(p => p.Vendor).Include(p => p.Tags)
            .Include(p => p.PlugIns).ThenInclude(pi => pi.Types).ThenInclude(t => t.TypeInterfaces).ThenInclude(ti => ti.Interface)
            .Single(p => p.PackageId2 == "Tools");
        Assert.Equal(("local", "2.0.0", "3.0.0"), (tools.RepositoryName, tools.Version.ToString(), tools.RequiredInstallerVersion.ToString()));
        // Ordinal order puts "Tools Paket" first because uppercase P (0x50) sorts before lowercase
        // p (0x70).
        Assert.Equal(["Tools Paket", "Tools package"], tools.Name.Select(n => n.String).Order(StringComparer.Ordinal));
        Assert.Equal("ACME Motion", Assert.Single(tools.Vendor).String);
        // The manifest tags "Motion" and "IO" come back lower-cased as "io" and "motion".
        Assert.Equal(["io", "motion"], tools.Tags.Select(t => t.String).Order());
        var plugIn = Assert.Single(tools.PlugIns);
        // The plug-in GUID and title come from the assembly attributes of the compiled DLL, not
        // from the manifest.
        Assert.Equal((Guid.Parse(PlugInGuid), "Motion Control"), (plugIn.Guid, plugIn.Title));
        var type = Assert.Single(plugIn.Types);
        Assert.Equal(("Motion.Axis", "Motion.IAxis"), (type.Name, Assert.Single(type.TypeInterfaces).Interface.Name));
        // Other carries no DLL, so no plug-in rows point at it.
        Assert.Empty(db.PlugIns.Where(pi => pi.Package.PackageId2 == "Other"));
    }

    /// <summary>
    /// Each row gives one criterion key and value, and unless stated the only hit is Tools 2.0.0.
    /// For example, "too?s" matches Tools, "*s PAKET" matches the German name regardless of case,
    /// versionRangeFrom 1.5.0 excludes Other 1.0.0, and requiredInstallerVersionRangeTo 4.0.0
    /// excludes Other's 5.0.0. Also, "*package" hits both English names, and an unknown tag gives
    /// an empty string.
    /// </summary>
    [Theory]
    [InlineData("id", "too?s")]
    [InlineData("name", "*s PAKET")]
    [InlineData("vendor", "acme*")]
    [InlineData("description", "*axis*")]
    [InlineData("copyright", "(c) acme")]
    [InlineData("tag", "Motion")]
    [InlineData("versionRangeFrom", "1.5.0")]
    [InlineData("requiredInstallerVersionRangeTo", "4.0.0")]
    [InlineData("plugIn", "{\"Title\":\"motion*\",\"Guid\":\"" + PlugInGuid + "\"}")]
    [InlineData("plugIn", "{\"Types\":[{\"FullName\":\"Motion.A*\",\"Interfaces\":[\"Motion.IAxis\"]}]}")]
    [InlineData("name", "*package", "Other 1.0.0,Tools 2.0.0")]
    [InlineData("tag", "nothing", "")]
    public async Task LocalSearch_MatchesEachCriterion(string key, string value, string expected = "Tools 2.0.0")
    {
        var (crawler, _, _) = await Indexed.Value;
        var criteria = new PackageSearchCriteria();
        // The single key/value pair is turned into typed criteria. PackageHandler.Bare supplies
        // how version values are parsed into ranges.
        criteria.MaterializeFromDictionary(new Dictionary<string, string> { [key] = value }, PackageHandler.Bare);

        var found = await new LocalPackageSearchService("local", crawler).SearchAsync(criteria);

        // Results are compared through their string form, for example "Other 1.0.0,Tools 2.0.0"
        // when both packages match.
        Assert.Equal(expected, string.Join(",", found));
    }

    [Fact]
    public async Task Crawler_RemovesPackageGoneFromTheRepositoryAndReplacesAChangedOne()
    {
        // Uses a fresh index instead of the shared one because this test deletes and replaces
        // objects in its storage.
        var (crawler, storage, _) = await IndexAsync();
        await storage.DeleteObjectAsync("tools/2.0.0/tools.package");
        await storage.DeleteObjectAsync("other/1.0.0/other.package");
        // Other 1.0.0 is rewritten with only a new vendor, so the next crawl must replace its
        // indexed row.
        await storage.CreateObjectAsync("other/1.0.0/other.package", new MemoryStream(Pack("Other", "1.0.0", "<Vendor>New Inc</Vendor>")));

        await crawler.CrawlAsync();

        using var db = crawler.CreateSearchDbProxy();
        // Only the replaced Other remains, and its vendor is the new one.
        Assert.Equal("New Inc", Assert.Single(db.Packages.Include(p => p.Vendor)).Vendor.Single().String);
        // Removing Tools removes its plug-in, and with it the only interface row.
        Assert.Empty(db.PlugIns);
        Assert.Empty(db.Interfaces);
        // Two names remain, Other's English and German ones, after Tools' two names are removed.
        Assert.Equal(2, db.Names.Count());
    }

    [Fact]
    public async Task SetupCrawlerAndSearch_RunOverASetupRepository()
    {
        var setups = new Setups();
        // One setup artifact with a single key and version is enough to drive the crawl.
        setups.List.Add(new SetupRepository(new ArtifactId<SetupKey, SetupVersion>(new SetupKey("x64", "3.5", "ELREVIA"), new SetupVersion("3.5.19.20"))));
        var crawler = new LocalSetupSearchCrawler(setups, Options.Create(new LocalSearchCrawlerOptions()), new SetupSearchDbContextProvider(Database("setups.db")), new TestEnvironment());

        await crawler.CrawlAsync();

        // Setups keep no rows in the index (SetupSearchDbContext stores nothing), so a local search finds none.
        Assert.Empty(await new LocalSetupSearchService("setups", crawler).SearchAsync(new()));
    }

    [Fact]
    public async Task RemoteSearch_AsksTheRepositoryServer()
    {
        var (crawler, _, local) = await Indexed.Value;
        // Picks a free loopback port the same way the repository tests do: bind to port 0, read
        // the port, stop.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The search callback turns the request parameters back into criteria and answers from the
        // shared local index, so a remote search goes through HTTP and lands on the same data.
        using var server = new RepositoryServer<PackageKey, SemanticVersion>(port, new Dictionary<string, IRepository<PackageKey, SemanticVersion>> { ["main"] = local },
            PackageBrowseData.RequiredJsonConverters, (_, parameters) =>
            {
                var criteria = new PackageSearchCriteria();
                criteria.MaterializeFromDictionary(parameters, PackageHandler.Bare);
                return new LocalPackageSearchService("local", crawler).SearchAsync(criteria);
            });
        var remote = new RemotePackageRepository("remote", true, new HttpClient { BaseAddress = server.BaseAddress }, "main", new TestEnvironment());

        // The tags and the open-ended range from 2.0.0 must reach the server as parameters. Tools
        // 2.0.0 matches both tags and lies in the range, and Other has neither tag.
        var found = await new RemotePackageSearchService([remote]).SearchAsync(new PackageSearchCriteria
        {
            Tags = ["io", "motion"],
            VersionRange = PackageHandler.Bare.CreateVersionRange(new SemanticVersion("2.0.0"), null)
        });

        Assert.Equal("Tools 2.0.0", string.Join(",", found));
    }
}
