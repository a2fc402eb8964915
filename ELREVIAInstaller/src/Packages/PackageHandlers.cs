/*
 * Reads the parts of a package archive other than its content, and finds package files on this
 * machine. PackageArchiveHandler opens an archive from a repository download or from a file path.
 * From it, it reads the signature entry, the licence agreements that package.manifest names, or
 * any entry by path or name. LocalPackageHandler turns a PackageInfo into a file path, using the
 * package's own file or downloading it through the channel. It reads a file's manifest by wrapping
 * the file in an in-memory archive for the repository's package handler, and GetDependencies uses
 * that manifest to list the references the installation lacks.
 */
using System.IO.Compression;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml.Linq;
using Deployment.Repository;
using Deployment.Repository.Internal;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Repositories;

namespace ELREVIA.Installer.Services;

/// <summary>Reads what a package archive carries besides its content: signature, licence agreement, HTML resources.</summary>
public interface IPackageHandler
{
    /// <summary>The signature of the package in the download; null when it has none.</summary>
    PackageSignatureData? ReadSignatureData(RepositoryMetadataDownload download);
    bool IsUnsigned(RepositoryMetadataDownload download);
    string GetLicenseAgreementHtml(PackageFile file);
    string ExtractResourceHtmlById(PackageFile file, string id);
    UriBuilder? GetTeaserHtmlUri(ArtifactId<PackageKey, SemanticVersion> id);
}

public sealed class PackageArchiveHandler : IPackageHandler
{
    public PackageSignatureData? ReadSignatureData(RepositoryMetadataDownload download)
    {
        // Each call opens a fresh stream from the download. Disposing the archive also disposes
        // that stream, so nothing is kept between calls.
        using var zip = new ZipArchive(download.OpenStream(), ZipArchiveMode.Read);
        return ReadSignatureData(zip, null);
    }

    /// <summary>
    /// The filename argument is only copied into the result; the public overload passes null.
    /// </summary>
    internal static PackageSignatureData? ReadSignatureData(ZipArchive zip, string? filename)
    {
        // An archive without the signature entry counts as unsigned and yields null rather than an
        // exception.
        if (zip.GetEntry(AuthZipArchive.AuthZipArchive.SignatureEntryName) is not { } entry) return null;
        using var ms = new MemoryStream();
        using (var s = entry.Open()) s.CopyTo(ms);
        // The CMS signature is detached: its signed content is the digest list built from the
        // archive, so decoding pairs the signature bytes with that list.
        var signedData = AuthZipArchive.AuthZipArchive.CreateDigestList(zip);
        var cms = new SignedCms(new ContentInfo(signedData), detached: true);
        cms.Decode(ms.ToArray());
        // Only the first signer is used; the signature must hold at least one.
        var signer = cms.SignerInfos[0];
        // OrderBy is stable, so the signer's own certificate moves to the front and the rest keep
        // their order. If the signer has no certificate, every certificate keeps its original
        // place.
        var chain = cms.Certificates.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>()
            .OrderBy(c => c.Thumbprint == signer.Certificate?.Thumbprint ? 0 : 1).Select(c => c.RawData).ToList();
        // The timestamp token is looked up by OID among the signer's unsigned attributes; without
        // that attribute tokenData stays null.
        var tokenData = signer.UnsignedAttributes.Cast<System.Security.Cryptography.CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14")?.Values[0].RawData;
        Rfc3161TimestampToken? token = null;
        // True only when a token exists, decodes as an RFC 3161 token and verifies against this
        // signer. Short-circuiting leaves token null when tokenData is null, which the
        // null-conditional in the result handles.
        var tokenValid = tokenData is not null && Rfc3161TimestampToken.TryDecode(tokenData, out token, out _) && token!.VerifySignatureForSignerInfo(signer, out _);
        return new PackageSignatureData
        {
            Filename = filename, Subject = signer.Certificate?.Subject,
            CertificateChain = chain, SignedData = signedData, Signature = ms.ToArray(),
            TimestampingCertificateChainIsValid = tokenValid,
            TimestampingCertificateChain = token?.AsSignedCms().Certificates.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>().Select(c => c.RawData).ToList(),
            TimestampingSignature = tokenData ?? []
        };
    }

    public bool IsUnsigned(RepositoryMetadataDownload download)
    {
        using var zip = new ZipArchive(download.OpenStream(), ZipArchiveMode.Read);
        // Same entry test as ReadSignatureData, without decoding the signature.
        return zip.GetEntry(AuthZipArchive.AuthZipArchive.SignatureEntryName) is null;
    }

    /// <summary>The licence agreement the package manifest names (the neutral one, else the first).</summary>
    public string GetLicenseAgreementHtml(PackageFile file)
    {
        using var zip = Open(file);
        var agreements = LicenseAgreements(zip, file.Path);
        // Prefers the agreement without a Language attribute, else the first one listed: with
        // entries marked "de" and unmarked, the unmarked one is picked. The element's text is the
        // resource path inside the archive.
        var path = (agreements.FirstOrDefault(e => e.Attribute("Language") is null) ?? agreements.FirstOrDefault())?.Value;
        // No agreement gives an empty string, not an exception; a named path that is missing still
        // throws in Read.
        return path is null ? "" : Read(zip, path, file);
    }

    /// <summary>The licence agreements the package manifest of <paramref name="package"/> names.</summary>
    internal static List<XElement> LicenseAgreements(ZipArchive zip, string package)
    {
        // package appears only in the error message; an archive without a manifest is invalid
        // data, and the manifest's root element is taken as present.
        using var manifest = (zip.GetEntry("package.manifest") ?? throw new InvalidDataException($"{package} has no package.manifest.")).Open();
        return XDocument.Load(manifest).Root!.Elements("LicenseAgreement").ToList();
    }

    public string ExtractResourceHtmlById(PackageFile file, string id)
    {
        using var zip = Open(file);
        return Read(zip, id, file);
    }

    /// <summary>Teasers are published by update servers; the configured repositories are local folders, which publish none.</summary>
    public UriBuilder? GetTeaserHtmlUri(ArtifactId<PackageKey, SemanticVersion> id) => null;

    /// <summary>
    /// A PackageFile made from a download has a Path that is no file, so its download is opened;
    /// otherwise the path is opened from disk.
    /// </summary>
    private static ZipArchive Open(PackageFile file) => file.Download is { } d ? new ZipArchive(d.OpenStream(), ZipArchiveMode.Read) : ZipFile.OpenRead(file.Path);

    private static string Read(ZipArchive zip, string id, PackageFile file)
    {
        // Tries the exact entry path first, then the first entry whose file name alone matches,
        // ignoring case. For example, id "license.html" finds "docs/License.html" when no entry
        // has that exact path. No match throws FileNotFoundException.
        var entry = zip.GetEntry(id) ?? zip.Entries.FirstOrDefault(e => e.Name.Equals(id, StringComparison.OrdinalIgnoreCase))
                    ?? throw new FileNotFoundException($"{file.Path} has no resource '{id}'.", id);
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

/// <summary>The package files on this machine: local files and packages copied from the channel's repositories.</summary>
public interface ILocalPackageHandler
{
    /// <summary>The channel packages are looked up in when no other is given.</summary>
    string Channel { get; }
    /// <summary>The packages the package references (not optional) that the installation does not hold yet.</summary>
    IList<PackageInfo> GetDependencies(PackageInfo package, Installation? installation);
    string GetLocalPackagePath(PackageFile file);
    string GetLocalPackagePath(PackageInfo package);
}

public sealed class LocalPackageHandler : ILocalPackageHandler
{
    public string Channel { get; set; } = PackageRepository.OnlineChannel;

    public IList<PackageInfo> GetDependencies(PackageInfo package, Installation? installation)
    {
        var installed = installation?.PackageLock.Packages ?? [];
        // A non-optional reference counts as met when an installed package has the same id string
        // and a version within MinimumVersion to MaximumVersion inclusive, with a null maximum
        // meaning no upper bound. Example: a reference to A 1.0–2.0 with A 2.1 installed is
        // listed. Without an installation, every non-optional reference is listed. Reading the
        // manifest may first download the package.
        return (ReadManifest(GetLocalPackagePath(package)).References ?? []).Where(r => !r.Optional
                && !installed.Any(p => p.Id == r.Key.ToString() && p.Version >= r.MinimumVersion && (r.MaximumVersion is null || p.Version <= r.MaximumVersion)))
            .Select(r => new PackageInfo(new ArtifactId<PackageKey, SemanticVersion>(r.Key, r.MinimumVersion)) { Source = package.Source ?? Channel }).ToList();
    }

    /// <summary>
    /// A relative path is resolved against the current directory.
    /// </summary>
    public string GetLocalPackagePath(PackageFile file) =>
        File.Exists(file.Path) ? Path.GetFullPath(file.Path) : throw new FileNotFoundException($"The package file '{file.Path}' does not exist.", file.Path);

    /// <summary>The package's own file, else its copy downloaded from the channel's repositories.</summary>
    public string GetLocalPackagePath(PackageInfo package) => package.FilePath is { } path ? GetLocalPackagePath(new PackageFile(path))
        : package.DownloadPackageWithDependencies(package.Source ?? Channel, new RepositoryProgress(), Infastructure.DownloadHelpers.NugetCacheFolder).GetAwaiter().GetResult();

    /// <summary>A package file as a content download (the form the package handler reads).</summary>
    internal static async Task<RepositoryContentDownload> OpenLocal(string path)
    {
        var environment = new InstallerEnvironment();
        using var stream = new MemoryStream();
        // The archive is closed before rewinding so its entries are fully written, and leaveOpen
        // keeps the stream usable afterwards. The file becomes the archive's single entry, named
        // after it with the extension .package.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) zip.CreateEntryFromFile(path, Path.ChangeExtension(Path.GetFileName(path), ".package"));
        stream.Position = 0;
        return await RepositoryContentDownload.CreateFromStreamAsync(stream, null, environment.FileSystem, new AsyncContext(null, default)).ConfigureAwait(false);
    }

    /// <summary>The manifest of a package file.</summary>
    internal static PackageManifest ReadManifest(string path)
    {
        // Blocks on the async open; the download is disposed once the manifest has been read.
        using var download = OpenLocal(path).GetAwaiter().GetResult();
        return new PackageHandler(new InstallerEnvironment()).GetPackageManifest(download);
    }
}
