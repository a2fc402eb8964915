using System.Reactive.Linq;
using Deployment.Repository.Package;

namespace ELREVIA.Installer.Services;

public interface IAddOnInformation
{
    string Id { get; }
    string Version { get; }
    string Name { get; }
    string Vendor { get; }
    string Repository { get; }
    string? Description { get; }
    string? Copyright { get; }
    IReadOnlyCollection<string>? Tags { get; }
}

public sealed record AddOnInformation(string Id, string Version, string Name, string Vendor, string Repository, string? Description, string? Copyright, IReadOnlyCollection<string>? Tags) : IAddOnInformation;

public interface IAddOnInformationProvider
{
    /// <summary>The newest version of the package in the channel's repositories; complete adds description, copyright and tags.</summary>
    Task<IAddOnInformation> GetInformation(PackageKey key, string channel, bool complete);
}

public sealed class AddOnInformationProvider(InstallerContext context) : IAddOnInformationProvider
{
    public async Task<IAddOnInformation> GetInformation(PackageKey key, string channel, bool complete)
    {
        // ToEnumerable reads each repository's observable version stream synchronously, so every
        // version from every serving repository is gathered before MaxBy runs; when two
        // repositories hold the same highest version, the one listed first in PackageRepositories
        // wins.
        var package = context.PackageRepositories.Where(r => r.Serves(channel))
            .SelectMany(r => r.Repository.EnumerateVersions(key).ToEnumerable().Select(v => (r.Repository, v.Version))).MaxBy(p => p.Version);
        if (package.Repository is null) throw new KeyNotFoundException($"Add-on {key} is in no repository of channel '{channel}'.");
        // The download stays open until the method returns, because both the manifest and the tags
        // are read from it.
        using var download = await package.Repository.GetContentAsync(key, package.Version).ConfigureAwait(false)
                             ?? throw new InvalidOperationException($"Add-on {key} {package.Version} could not be read.");
        var manifest = package.Repository.PackageHandler.GetPackageManifest(download);
        return new AddOnInformation(key.ToString(), package.Version.ToString(), manifest.Name?.Neutral ?? key.ToString(), manifest.Vendor?.Neutral ?? "", package.Repository.Name,
            complete ? manifest.Description?.Neutral : null, complete ? manifest.Copyright?.Neutral : null, complete ? package.Repository.PackageHandler.GetTags(download).ToList() : null);
    }
}
