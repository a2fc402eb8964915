/*
 * Checks a remote package repository end to end. A local repository holding the shared test
 * packages is served by an in-process repository server on a free loopback port, and a remote
 * repository reads it back over HTTP. The remote side must list the same keys and versions and
 * return content whose manifest has the requested version. Repeating a request with a matching
 * ETag must return null. Its metadata must fill browse data with tags, and asking for a version
 * that was never stored must throw.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Source;
using Deployment.Repository.Server;
using Deployment.Repository.Versioning;
using Deployment.Storage.InMemory;
using Xunit;
using static Deployment.Repository.Tests.TestPackages;

namespace Deployment.Repository.Tests;

public class RemotePackageRepositoryTests
{
    /// <summary>
    /// Binds a listener to port 0 so the operating system assigns an unused loopback port, reads
    /// that port, then releases it so the server can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task ReadsARepositoryServedOverHttp()
    {
        var environment = new TestEnvironment();
        var local = new LocalPackageRepository("local", true, await FillAsync(), new InMemoryStorage(), environment);
        using var server = new RepositoryServer<PackageKey, SemanticVersion>(FreePort(),
            new Dictionary<string, IRepository<PackageKey, SemanticVersion>> { ["main"] = local }, PackageBrowseData.RequiredJsonConverters);
        // The last argument "main" must match the dictionary key under which the server publishes
        // the local repository.
        var remote = new RemotePackageRepository("remote", true, new HttpClient { BaseAddress = server.BaseAddress }, "main", environment);

        // Results are sorted before comparing because the test does not depend on the order in
        // which keys are enumerated.
        Assert.Equal(new[] { "Other", "Tools" }, (await remote.EnumerateKeys().ToList()).Select(k => k.Id2).Order());
        Assert.Equal(new[] { "1.0.0", "2.0.0" }, (await remote.EnumerateVersions(Tools).ToList()).Select(id => id.Version.ToString()).Order());

        using (var content = await remote.GetContentAsync(Tools, V("2.0.0")))
        {
            Assert.Equal(V("2.0.0"), remote.PackageHandler!.GetPackageManifest(content!).Version);
            // Passing the ETag of the content just downloaded means the content has not changed,
            // so the call returns null instead of a download.
            Assert.Null(await remote.GetContentAsync(Tools, V("2.0.0"), content!.ETag));
        }

        using var metadata = await remote.GetMetadataAsync(Tools, V("2.0.0"));
        var browseData = new PackageBrowseData(Tools, V("2.0.0"));
        remote.PackageHandler!.FillBrowseData(browseData, metadata!);
        // The stored Tags entry is "Motion\n\nmotion\nIO\n". The filled tags are "Motion" and
        // "IO", so the blank line is dropped and "motion", which differs only by case, is
        // collapsed into the first spelling.
        Assert.Equal(new[] { "Motion", "IO" }, browseData.Tags);

        // Only 1.0.0 and 2.0.0 of Tools exist in storage, so 3.0.0 must raise the no-such-artifact
        // exception rather than return null.
        await Assert.ThrowsAsync<RepositoryNoSuchArtifactException>(() => remote.GetContentAsync(Tools, V("3.0.0")));
    }
}
