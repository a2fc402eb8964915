using System.Collections.Concurrent;
using System.Reflection;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

/// <summary>The running program's version ("MAJOR.MINOR.BUILD").</summary>
public sealed record AssemblyInformation(string Version)
{
    public static AssemblyInformation Entry =>
        new((Assembly.GetEntryAssembly() ?? typeof(AssemblyInformation).Assembly).GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}" : "0.0.0");
}

public static class PackageKeys
{
    /// <summary>The package of the installer itself.</summary>
    public static PackageKey ElreviaPackageManager { get; } = new("Elrevia.Package.Manager", SemanticVersion.Zero);
}

/// <summary>Packages of a repository as the add-on manager lists them.</summary>
public sealed record PackageSearchResult(IReadOnlyList<PackageArtifact> Packages);

/// <summary>A configured repository's channel and whether the add-on manager uses it (a channel is on until switched off, for this run).</summary>
public sealed record RepositoryChannel(string Name, string Channel)
{
    private static readonly ConcurrentDictionary<(string, string), bool> Values = new();
    public bool GetEffectiveIsEnabled(string key) => Values.GetValueOrDefault((Name, key), true);
    public void SetValue(string key, bool value) => Values[(Name, key)] = value;
}

/// <summary>The add-on manager's view of the package repositories: its channel, search by keyword, newest versions.</summary>
public static class AddOnCatalog
{
    extension<TKey, TVersion>(IRepository<TKey, TVersion> repository)
    {
        /// <summary>The channel the repository is configured for (none: the online channel).</summary>
        public RepositoryChannel Metadata => new(repository.Name,
            (InstallerContext.Current?.PackageRepositories.Select(r => (r.Name, r.Channel)) ?? []).Concat(InstallerContext.Current?.SetupRepositories.Select(r => (r.Name, r.Channel)) ?? [])
                .FirstOrDefault(r => r.Name == repository.Name).Channel ?? PackageRepository.OnlineChannel);
        public bool GetEffectiveIsEnabled(string key) => repository.Metadata.GetEffectiveIsEnabled(key);
        public void SetValue(string key, bool value) => repository.Metadata.SetValue(key, value);
    }

    extension(IPackageRepository repository)
    {
        /// <summary>The add-ons of the repository whose key contains <paramref name="keyword"/>, newest version each, <paramref name="take"/> from <paramref name="skip"/>.</summary>
        public Task<PackageSearchResult> SearchAsync(string keyword, int skip, int take, CancellationToken cancellationToken) => Task.Run(() =>
            new PackageSearchResult(Newest(repository).Where(p => p.Key.ToString().Contains(keyword, StringComparison.OrdinalIgnoreCase)).Skip(skip).Take(take).ToList()), cancellationToken);

        /// <summary>The newest version of each add-on of the repository.</summary>
        public Task<PackageSearchResult> ListHighestVersionsAsync(CancellationToken cancellationToken) => Task.Run(() => new PackageSearchResult(Newest(repository).ToList()), cancellationToken);
    }

    private static IEnumerable<PackageArtifact> Newest(IPackageRepository repository) =>
        (InstallerContext.Current?.Packages() ?? []).Where(p => p.Repository.Name == repository.Name).GroupBy(p => p.Key).Select(g => g.MaxBy(p => p.Version)!);
}

/// <summary>Export and import of an installation's add-on list (one "ID/VERSION" a line).</summary>
public interface IInstallationImportExport
{
    void ExportAddOns(Installation installation, string file);
    IReadOnlyList<PackageInfo> ImportAddOns(string file);
}

public sealed class InstallationImportExport : IInstallationImportExport
{
    public void ExportAddOns(Installation installation, string file) => File.WriteAllLines(file, installation.PackageLock.Packages.Select(p => p.SerializedArtifactId));

    /// <summary>The add-ons the file names, each at least in its version.</summary>
    public IReadOnlyList<PackageInfo> ImportAddOns(string file) =>
        File.ReadAllText(file).ListAddOnPackageIds().Select(i => new PackageInfo(new ArtifactId<PackageKey, SemanticVersion>(i.Key, i.Version))).ToList();
}
