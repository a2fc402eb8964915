using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.Models;

/// <summary>A file of the setup an installation was made from that customizes it, and the package file that installs it.</summary>
public sealed record InstallationCustomization(string FileName, string Installer);

/// <summary>What package tasks of the window program use: the installation's folder, profiles and customizations.</summary>
public sealed partial class Installation : IInstallationInfo
{
    public string InstallPath => Id.Location;

    public Task<bool> InstallPackage(string? filePath) => InstallPackageFromFile(new FileInfo(filePath ?? throw new ArgumentNullException(nameof(filePath))), false);

    /// <summary>The profile the installation's program starts with, kept in installation.json.</summary>
    public string? AssignedProfile
    {
        get => Description.Profile;
        set { Description.Profile = value; Save(); }
    }

    /// <summary>The profiles the installation offers: the files "*.profile" in its Profiles folder.</summary>
    public IReadOnlyList<string>? SetupProfiles => Directory.Exists(Path.Combine(Id.Location, "Profiles"))
        ? Directory.GetFiles(Path.Combine(Id.Location, "Profiles"), "*.profile").Select(f => Path.GetFileNameWithoutExtension(f)).ToList() : null;

    /// <summary>Packages a setup offers as optional: the setups of the configured repositories name none.</summary>
    public IReadOnlyList<PackageInfo> OptionalPackages => [];

    /// <summary>The files of the setup folder the installation was made from; null when it is gone.</summary>
    public IReadOnlyList<InstallationCustomization>? Customizations => Description.SetupDirectory is { } setup && Directory.Exists(setup)
        ? Directory.GetFiles(setup).Select(f => new InstallationCustomization(Path.GetFileName(f), f)).ToList() : null;
}

/// <summary>The packages of the installation in a folder, by key ("GUID;ID2", a GUID or an ID2) and version.</summary>
public sealed record InstalledArtifactId(string PackageKey, SemanticVersion Version);

public sealed record InstalledPackage(InstalledArtifactId ArtifactId);

/// <summary>Installs packages into the installation in <paramref name="installPath"/>.</summary>
public sealed class FileSystemRepositoryHandler(string installPath)
{
    private readonly Installation _installation = new InstallationFactory(InstallerContext.Current ?? throw new InvalidOperationException("No repositories are configured.")).Open(installPath);

    public IEnumerable<InstalledPackage> InstalledPackages => _installation.PackageLock.Packages.Select(p => new InstalledPackage(new InstalledArtifactId(p.Id, p.Version)));

    public Task<bool> InstallPackage(string packageFile) => _installation.InstallPackage(packageFile);

    /// <summary>Installs each package but the excluded ones: its file (paths resolved by <paramref name="resolvePath"/>), else its download from the channel.</summary>
    public async Task InstallPackages(Func<string, string> resolvePath, string channel, IEnumerable<PackageInfo> packages, IEnumerable<ArtifactId<PackageKey, SemanticVersion>> excluded)
    {
        foreach (var package in packages.Where(p => !excluded.Any(e => e.Key.Equals(p.PackageKey) && e.Version == p.Version)))
        {
            var file = package.FilePath is { } path ? resolvePath(path)
                : await package.DownloadPackageWithDependencies(channel, new RepositoryProgress(), Path.Combine(installPath, "Packages")).ConfigureAwait(false);
            await _installation.InstallPackage(file).ConfigureAwait(false);
        }
    }
}
