/*
 * Builds a LocalPackageRepository over the storage that FillAsync fills, with a separate in-memory
 * storage beside it. The first test checks the keys and versions the repository lists, the content
 * it serves and the metadata it builds; the second checks that asking for a version that is not
 * stored throws RepositoryNoSuchArtifactException.
 */
using System.IO.Compression;
using System.Reactive.Linq;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Source;
using Deployment.Storage.InMemory;
using Xunit;
using static Deployment.Repository.Tests.TestPackages;

namespace Deployment.Repository.Tests;

public class LocalPackageRepositoryTests
{
    [Fact]
    public async Task ServesKeysVersionsContentAndAnalyzedMetadata()
    {
        var repository = new LocalPackageRepository("local", true, await FillAsync(), new InMemoryStorage(), new TestEnvironment());

        // The keys and versions are sorted before comparing, so the test does not depend on the
        // order in which they are enumerated.
        Assert.Equal(new[] { "Other", "Tools" }, (await repository.EnumerateKeys().ToList()).Select(k => k.Id2).OrderBy(s => s));
        Assert.Equal(new[] { "1.0.0", "2.0.0" }, (await repository.EnumerateVersions(Tools).ToList()).Select(id => id.Version.ToString()).OrderBy(s => s));

        using (var content = await repository.GetContentAsync(Tools, V("2.0.0")))
        {
            Assert.Equal(V("2.0.0"), repository.PackageHandler.GetPackageManifest(content!).Version);
            // Asking again with the ETag of the content just fetched gives null, which means
            // nothing changed.
            Assert.Null(await repository.GetContentAsync(Tools, V("2.0.0"), content!.ETag));
        }

        using var metadata = await repository.GetMetadataAsync(Tools, V("2.0.0"));
        var browseData = new PackageBrowseData(Tools, V("2.0.0"));
        repository.PackageHandler.FillBrowseData(browseData, metadata!);
        Assert.Equal("Tools package", browseData.Name!.Neutral);
        Assert.Equal(new[] { "Motion", "IO" }, browseData.Tags);
        Assert.True(browseData.Is64BitCompatible);
        using var zip = new ZipArchive(metadata!.OpenStream());
        // Ordinal sorting puts digits before uppercase letters and uppercase before lowercase, so
        // "64BitCompatible" comes before "Tags" and "Tags" comes before "certInfo/none".
        Assert.Equal(new[] { "64BitCompatible", "Tags", "certInfo/none", "package.manifest" }, zip.Entries.Select(e => e.FullName).OrderBy(s => s, StringComparer.Ordinal));
    }

    [Fact]
    public async Task MissingVersionIsNoSuchArtifact()
    {
        var repository = new LocalPackageRepository("local", true, await FillAsync(), new InMemoryStorage(), new TestEnvironment());
        await Assert.ThrowsAsync<RepositoryNoSuchArtifactException>(() => repository.GetContentAsync(Tools, V("3.0.0")));
    }
}
