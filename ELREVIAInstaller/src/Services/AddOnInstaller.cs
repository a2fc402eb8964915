using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.Services;

/// <summary>The add-ons an installation run installed ("ID/VERSION").</summary>
public sealed class RepositoryOperationResult
{
    public List<string> Installed { get; } = new();
}

/// <summary>Add-on package ids, shown as a list.</summary>
public sealed class AddOnPackageIds : List<PackageId>
{
    public override string ToString() => string.Join(", ", this.Select(i => i.Version == SemanticVersion.MinSemanticVersion ? i.Key.ToString() : $"{i.Key}/{i.Version}"));
}

public static class AddOnInstaller
{
    /// <summary>"ID" or "ID/VERSION" entries (at least that version), separated by commas, semicolons or line breaks.</summary>
    public static AddOnPackageIds ListAddOnPackageIds(this string? addOns)
    {
        var ids = new AddOnPackageIds();
        foreach (var entry in (addOns ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = entry.Split('/', 2, StringSplitOptions.TrimEntries);
            var version = parts.Length > 1 && parts[1].Length > 0 ? SemanticVersion.Parse(parts[1]) : SemanticVersion.MinSemanticVersion;
            ids.Add(new PackageId(new PackageKey(parts[0], version), version));
        }
        return ids;
    }

    /// <summary>The add-ons of the list that the package repositories hold for the product's channel and generation (without a product: for all); with newest, only the newest version of each.</summary>
    public static IEnumerable<PackageArtifact> GetDownloadableAddOns(this InstallationFactory factory, IEnumerable<PackageId> ids, ProductId? product, bool newest)
    {
        var found = factory.Context.Packages().Where(p => (product is null || p.Fits(product.Channel, product.NumericId)) && ids.Any(i => i.Key.ToString() == p.Key.ToString() && p.Version >= i.Version));
        return newest ? found.GroupBy(p => p.Id).Select(g => g.MaxBy(p => p.Version)!) : found;
    }

    /// <summary>Installs the newest downloaded package of the add-on (at least the version) from the installation's add-on folder.</summary>
    public static async Task<bool> FromName(Installation installation, string id, SemanticVersion version, RepositoryOperationResult result, ILogger logger, bool interactive)
    {
        var folder = installation.Setup.AdditionalDestination;
        var package = (Directory.Exists(folder) ? Directory.GetFiles(folder, id + ".*.package") : [])
            .Select(f => (File: f, Version: SemanticVersion.TryParse(Path.GetFileNameWithoutExtension(f)[(id.Length + 1)..], out var v) ? v : null))
            .Where(p => p.Version is not null && p.Version >= version).MaxBy(p => p.Version);
        if (package.File is null || !await installation.InstallPackageFromFile(new FileInfo(package.File), interactive).ConfigureAwait(false))
        {
            logger.LogError("Add-on {Id} {Version} is not downloaded into {Folder}", id, version, folder);
            return false;
        }
        result.Installed.Add($"{id}/{package.Version}");
        logger.LogInformation("Installed add-on {Id} {Version} into {Installation}", id, package.Version, installation.Name);
        return true;
    }
}
