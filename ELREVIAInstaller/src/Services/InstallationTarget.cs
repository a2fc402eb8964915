using Deployment.Repository;
using Deployment.Search.Package.SearchCriteria;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

/// <summary>The installations in the known folders (see InstallationPathResolver).</summary>
public interface IInstallationTarget
{
    IEnumerable<Installation> GetInstallations();
    /// <summary>The installation in the folder; Value throws when the folder holds none.</summary>
    Lazy<Installation> GetInstallation(string path);
    /// <summary>The only installation in the known folders.</summary>
    Installation FindInstallation();
    /// <summary>The folders of the installations whose add-ons provide all the types and plug-ins (at least the given version).</summary>
    IEnumerable<string> SearchInstallation(IEnumerable<GuidAndVersion> types, IEnumerable<GuidAndVersion> plugIns);
}

public sealed class InstallationTarget(InstallationFactory factory, IInstallationProvider provider) : IInstallationTarget
{
    public IEnumerable<Installation> GetInstallations() => factory.FindInKnownDirectories();

    public Lazy<Installation> GetInstallation(string path) => new(() => InstallationFactory.IsInstallation(path)
        ? factory.Open(path) : throw new DirectoryNotFoundException($"There is no installation in '{path}'."));

    public Installation FindInstallation() => GetInstallations().Take(2).ToList() is [var one] ? one
        : throw new InvalidOperationException("No single installation found in the known folders; give the installation's folder.");

    /// <summary>Asks 024's search of the installation's channel which packages hold the types and plug-ins (a plug-in version other than 0.0 must match).</summary>
    public IEnumerable<string> SearchInstallation(IEnumerable<GuidAndVersion> types, IEnumerable<GuidAndVersion> plugIns)
    {
        var criteria = PlugInCriteria(types, plugIns);
        return GetInstallations().Where(i => i.Error is null && criteria.All(c =>
        {
            var found = provider.GetOrCreate(i.Id.Location, i.Channel ?? PackageRepository.OnlineChannel, new Progress<RepositoryProgressInfo>(), 0)
                .PackageRepository.GetPackages(new PackageSearchCriteria { PlugIns = [c] });
            return i.PackageLock.Packages.Any(p => found.Any(f => f.Key.ToString() == p.Id && f.Version == p.Version));
        })).Select(i => i.Id.Location).ToList();
    }

    /// <summary>One search criterion for each type and plug-in (a plug-in version other than 0.0 must match).</summary>
    internal static List<PackageSearchPlugIn> PlugInCriteria(IEnumerable<GuidAndVersion> types, IEnumerable<GuidAndVersion> plugIns) =>
        types.Select(t => new PackageSearchPlugIn { Types = [new PackageSearchType { Guid = t.Guid }] })
            .Concat(plugIns.Select(p => new PackageSearchPlugIn { Guid = p.Guid, Version = p.Version == new Version() ? null : p.Version })).ToList();
}
