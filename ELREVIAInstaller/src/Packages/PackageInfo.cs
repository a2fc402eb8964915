using System.Reactive.Linq;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.Models;

/// <summary>A package file: on disk, or a package download held in memory or a temporary file.</summary>
public sealed record PackageFile(string Path)
{
    public PackageFile(FileInfo file) : this(file.FullName) { }
    public PackageFile(RepositoryDownloadBase download) : this("package download") => Download = download;
    public RepositoryDownloadBase? Download { get; }
}

/// <summary>Resources a package may carry besides its content.</summary>
public static class PackageData
{
    public static class ThirdPartyLicenses
    {
        public const string ResourceId = "third-party-licenses.html";
    }
}

/// <summary>Progress of package downloads, as events.</summary>
public sealed class RepositoryProgress : IProgress<RepositoryProgressInfo>
{
    public event EventHandler<RepositoryProgressInfo>? ProgressUpdate;
    public void Report(RepositoryProgressInfo value) => ProgressUpdate?.Invoke(this, value);
}

/// <summary>
/// A package to install: its id in a package repository or its local file (FilePath), the add-ons it
/// brings along, and the outcome of its signature check (SignatureError, StateDescription).
/// </summary>
public sealed class PackageInfo : IPackageReference
{
    private readonly ArtifactId<PackageKey, SemanticVersion>? _id;

    public PackageInfo() { }

    public PackageInfo(ArtifactId<PackageKey, SemanticVersion> id, bool isDefault = false, bool isOptional = false, IReadOnlyList<PackageInfo>? addOns = null)
    {
        _id = id;
        IsDefault = isDefault;
        IsOptional = isOptional;
        Addons = addOns ?? [];
    }

    public PackageInfo(ArtifactId<PackageKey, SemanticVersion> id, SemanticVersion version, bool isDefault, bool isOptional, IReadOnlyList<PackageInfo>? addOns)
        : this(new ArtifactId<PackageKey, SemanticVersion>(id.Key, version), isDefault, isOptional, addOns) { }

    /// <summary>The local package file ("KEY.VERSION.package" or any name when the id is given).</summary>
    public string? FilePath { get; init; }
    /// <summary>The channel (repository) the package was found in.</summary>
    public string? Source { get; init; }
    /// <summary>The installation profile the package is meant for.</summary>
    public string? Profile { get; init; }
    public string Name { get => _name ?? Id.Key.ToString(); init => _name = value; }
    private readonly string? _name;
    public bool IsDefault { get; }
    public bool IsOptional { get; }
    public IReadOnlyList<PackageInfo> Addons { get; } = [];
    public IReadOnlyList<PackageInfo> AddOns => Addons;

    /// <summary>The package id; for a local file without id, taken from the file name.</summary>
    public ArtifactId<PackageKey, SemanticVersion> Id => _id ?? (PackageFileHelper.SplitPackageId(FilePath) is (var name, { } version)
        ? new(new PackageKey { Id2 = name }, version) : throw new InvalidOperationException($"The package '{FilePath}' has no id."));
    public ArtifactId<PackageKey, SemanticVersion> ArtifactId => Id;
    public PackageKey PackageKey => Id.Key;
    public PackageKey Key => Id.Key;
    public SemanticVersion Version => Id.Version;
    public string SysVersion => Id.Version.ToString();
    public Guid? ProductFamilyId => Id.Key.Id;
    public string? ProductId => Id.Key.Id2;
    /// <summary>Add-ons are the packages numbered in their key (as the installations list them).</summary>
    public bool AddOn => int.TryParse(Id.Key.Id2, out _);

    /// <summary>Why the package's signature is not accepted; null when it verified.</summary>
    public string? SignatureError { get; set; }
    public string StateDescription { get; set; } = "";

    /// <summary>
    /// Copies the package and every package it references (newest version in the range) from the
    /// channel's repositories into <paramref name="targetFolder"/>; returns the package's file.
    /// A package that already is a local file is used where it is.
    /// </summary>
    public async Task<string> DownloadPackageWithDependencies(string channel, RepositoryProgress progress, string targetFolder)
    {
        if (_id is null && FilePath is not null) return FilePath;
        var context = InstallerContext.Current ?? throw new InvalidOperationException("No package repositories are configured.");
        var done = new HashSet<string>();
        return await Download(context, Id.Key, Id.Version, null).ConfigureAwait(false);

        async Task<string> Download(InstallerContext ctx, PackageKey key, SemanticVersion min, SemanticVersion? max)
        {
            var found = ctx.PackageRepositories.Where(r => r.Serves(channel))
                .SelectMany(r => r.Repository.EnumerateVersions(key).ToEnumerable().Select(v => (r.Repository, v.Version)))
                .Where(p => p.Version >= min && (max is null || p.Version <= max)).MaxBy(p => p.Version);
            if (found.Repository is null) throw new KeyNotFoundException($"Package {key} {min} is in no repository of channel '{channel}'.");
            var file = Path.Combine(Directory.CreateDirectory(targetFolder).FullName, $"{key}.{found.Version}.package");
            if (!done.Add(file)) return file;
            using var download = await found.Repository.GetContentAsync(key, found.Version, progress: progress).ConfigureAwait(false)
                                 ?? throw new InvalidOperationException($"Package {key} {found.Version} could not be read.");
            using (var package = found.Repository.PackageHandler.OpenPackage(download))
            using (var target = File.Create(file))
                await package.Stream.CopyToAsync(target).ConfigureAwait(false);
            foreach (var reference in found.Repository.PackageHandler.GetPackageManifest(download).References ?? [])
                if (!reference.Optional) await Download(ctx, reference.Key, reference.MinimumVersion, reference.MaximumVersion).ConfigureAwait(false);
            return file;
        }
    }

    public override string ToString() => FilePath ?? $"{Name} {Version}";
}

/// <summary>Package file names "KEY.VERSION.package" (VERSION a semantic version).</summary>
public static class PackageFileHelper
{
    public static (string Name, SemanticVersion? Version) SplitPackageId(string? filePath)
    {
        var name = Path.GetFileNameWithoutExtension(filePath ?? "");
        for (var i = name.IndexOf('.'); i > 0; i = name.IndexOf('.', i + 1))
            if (SemanticVersion.TryParse(name[(i + 1)..], out var version)) return (name[..i], version);
        return (name, null);
    }

    public static void SplitPackageId(string? filePath, out string name, out SemanticVersion? version) => (name, version) = SplitPackageId(filePath);
}
