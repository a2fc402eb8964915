/*
 * Shared fixtures for the repository tests: an environment with the real file system, a null
 * logger and the default scheduler, plus helpers that build package archives in memory. Pack
 * writes a zip whose first entry is package.manifest, followed by any extra text entries. Sign
 * appends a detached CMS signature entry to such an archive. FillAsync stores three packages under
 * keys of the form id/version/id.package, initializing the storage first when needed.
 */
using System.IO.Abstractions;
using System.IO.Compression;
using System.Reactive.Concurrency;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Deployment.Common;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Storage;
using Deployment.Storage.InMemory;
using ELREVIA.AuthZipArchive;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Deployment.Repository.Tests;

internal sealed class TestEnvironment : IEnvironment
{
    public IFileSystem FileSystem { get; } = new FileSystem();
    public ILogger Logger => NullLogger.Instance;
    public IScheduler Scheduler => System.Reactive.Concurrency.Scheduler.Default;
    /// <summary>
    /// Leaves HTTP clients as they are, so tests talk to the in-process server without extra
    /// configuration.
    /// </summary>
    public void ConfigureHttpClient(HttpClient httpClient) { }
}

internal static class TestPackages
{
    public static readonly PackageKey Tools = new() { Id2 = "Tools" }, Other = new() { Id2 = "Other" };
    public static SemanticVersion V(string v) => new(v);

    /// <summary>
    /// Each manifest has an English name, a German name with Language="de" and one component
    /// holding a single plug-in item.
    /// </summary>
    public static string Manifest(string id2, string version) =>
        $"<Package><Id2>{id2}</Id2><Version>{version}</Version><Name>{id2} package</Name><Name Language=\"de\">{id2} Paket</Name>" +
        "<Components><Component Id=\"1\"><Items><PlugIn/></Items></Component></Components></Package>";

    public static byte[] Pack(string id2, string version, params (string Name, string Text)[] more)
    {
        // The zip is created with leaveOpen true, so disposing it writes the central directory
        // while the MemoryStream stays open for ToArray afterwards.
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in more.Prepend(("package.manifest", Manifest(id2, version))))
                zip.CreateEntry(name, Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    public static byte[] Sign(byte[] package, X509Certificate2 certificate)
    {
        var ms = new MemoryStream();
        // The bytes are copied into a growable, seekable stream because update mode must read the
        // existing archive and append to it.
        ms.Write(package);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            // The digest list is taken from the archive before the signature entry exists. With
            // detached: true, the encoded signature holds no copy of the content, only the
            // signature over it.
            var cms = new SignedCms(new ContentInfo(AuthZipArchive.CreateDigestList(zip)), detached: true);
            cms.ComputeSignature(new CmsSigner(certificate));
            // The signature is added under the name the archive library expects, so a verifier can
            // find it next to the entries it covers.
            zip.CreateEntry(AuthZipArchive.SignatureEntryName, cms.Encode());
        }
        return ms.ToArray();
    }

    public static async Task PutAsync(IStorage storage, string key, byte[] data)
    {
        // Initializes only an uninitialized storage, so calling PutAsync several times on one
        // storage runs InitializeAsync at most once from here.
        if (!storage.IsInitialized) await storage.InitializeAsync();
        await storage.CreateObjectAsync(key, new MemoryStream(data));
    }

    /// <summary>
    /// Tools 1.0.0 (with its manifest beside it), Tools 2.0.0 and Other 1.0.0 (tagged).
    /// </summary>
    public static async Task<IStorage> FillAsync(IStorage? storage = null)
    {
        storage ??= new InMemoryStorage();
        // Tools 1.0.0 also gets its manifest stored as a separate object next to the package.
        await PutAsync(storage, "tools/1.0.0/tools.package", Pack("Tools", "1.0.0"));
        await PutAsync(storage, "tools/1.0.0/package.manifest", Encoding.UTF8.GetBytes(Manifest("Tools", "1.0.0")));
        // Tools 2.0.0 has a Tags entry with a blank line and a duplicate that differs only by
        // case, plus an empty 64BitCompatible entry.
        await PutAsync(storage, "tools/2.0.0/tools.package", Pack("Tools", "2.0.0", ("Tags", "Motion\n\nmotion\nIO\n"), ("64BitCompatible", "")));
        await PutAsync(storage, "other/1.0.0/other.package", Pack("Other", "1.0.0"));
        return storage;
    }
}
