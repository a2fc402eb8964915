using System.IO.Compression;
using System.Reactive.Linq;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Models
{
    /// <summary>What resources are resolved for (all setups: the installer resolves package resources only).</summary>
    public sealed class SetupContext
    {
        public static SetupContext None { get; } = new();
    }

    /// <summary>A file path or URL.</summary>
    public sealed record FileLocation(string Location)
    {
        public bool IsUrl => Uri.TryCreate(Location, UriKind.Absolute, out var uri) && !uri.IsFile;
    }

    public sealed record ResourcePath(FileLocation FilePath);

    /// <summary>A resource of a package (its path in the package) and its text.</summary>
    public sealed record PackageResource(ResourcePath Path, string Value);

    public sealed record PackageDownload(FileLocation FilePath);
}

namespace ELREVIA.Installer.Services
{
    public static class InstallationSettingsKeys
    {
        public const string CertificatesCheckEnabled = nameof(CertificatesCheckEnabled);
    }

    /// <summary>The installation settings of a package provider. The installer keeps no overrides, so they are the defaults: certificate checks are on.</summary>
    public sealed class InstallationSettings(string providerIdentity, ISettingsProvider settingsProvider)
    {
        public string ProviderIdentity { get; } = providerIdentity;

        public bool this[string key] => key switch
        {
            InstallationSettingsKeys.CertificatesCheckEnabled => true,
            _ => throw new KeyNotFoundException($"'{key}' is no installation setting of {ProviderIdentity}.")
        };
    }

    public static class PackageRepositoryExtensions
    {
        extension(IPackageRepository repository)
        {
            /// <summary>The repository's name, by which its settings are kept.</summary>
            public string ProviderIdentity => repository.Name;
        }

        /// <summary>Copies the package file from the repository into the temp folder.</summary>
        public static PackageDownload Download(this IPackageRepository repository, ArtifactId<PackageKey, SemanticVersion> id)
        {
            using var download = repository.GetContentAsync(id.Key, id.Version).GetAwaiter().GetResult()
                                 ?? throw new KeyNotFoundException($"Package {id} is not in repository {repository.Name}.");
            var file = Path.Combine(Directory.CreateDirectory(Infastructure.DownloadHelpers.NugetCacheFolder).FullName, $"{id.Key}.{id.Version}.package");
            using (var package = repository.PackageHandler.OpenPackage(download))
            using (var target = File.Create(file))
                package.Stream.CopyTo(target);
            return new PackageDownload(new FileLocation(file));
        }

        /// <summary>The licence agreements the manifest of the newest version of the package names, with their texts.</summary>
        public static IEnumerable<PackageResource> ResolveInfo(this IPackageRepository repository, string metadataKey, SetupContext context)
        {
            var id = repository.EnumerateKeys().ToEnumerable().Where(k => k.ToString() == metadataKey)
                .SelectMany(k => repository.EnumerateVersions(k).ToEnumerable()).MaxBy(v => v.Version);
            if (id is null) return [];
            using var zip = ZipFile.OpenRead(repository.Download(id).FilePath.Location);
            return PackageArchiveHandler.LicenseAgreements(zip, $"Package {id}").Select(e => e.Value).Distinct().Select(path =>
            {
                var entry = zip.GetEntry(path);
                using var reader = entry is null ? null : new StreamReader(entry.Open());
                return new PackageResource(new ResourcePath(new FileLocation(path)), reader?.ReadToEnd() ?? path);
            }).ToList();
        }

        /// <summary>The key a product id is kept under in repository metadata (the id itself).</summary>
        public static string ToMetadataKey(this string? productId) => productId ?? "";
    }
}
