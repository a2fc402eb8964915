using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Deployment.Repository;
using Deployment.Repository.Internal;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Repositories;

namespace ELREVIA.Installer.Models;

public sealed record LockedPackage(string Id, SemanticVersion Version, string SerializedArtifactId);
public sealed record PackageLock(IReadOnlyList<LockedPackage> Packages);

/// <summary>Changes to an installation: its add-ons, its removal and its start.</summary>
public sealed partial class Installation
{
    /// <summary>The installed add-on packages ("ID/VERSION").</summary>
    public PackageLock PackageLock => new(Description.AddOns.Select(a => new LockedPackage(a.Key, SemanticVersion.Parse(a.Version), $"{a.Key}/{a.Version}")).ToList());

    public string InstallationDirectory => Id.Location;

    public object GetInstallationInformation() => new
    {
        Name, Location = Id.Location, ProductId = ProductId.ToString(), Version = Version.Value, Channel, Description.StartArgs, AddOns = PackageLock.Packages.Select(p => p.SerializedArtifactId)
    };

    /// <summary>Starts the installation's program ("ElreVia", on Windows "ElreVia.exe") in its folder; without start arguments those of the installation.</summary>
    public Task<bool> StartInstallation(string? startArgs)
    {
        var program = Path.Combine(Id.Location, OperatingSystem.IsWindows() ? "ElreVia.exe" : "ElreVia");
        if (!File.Exists(program)) throw new FileNotFoundException($"The installation in '{Id.Location}' has no program {Path.GetFileName(program)}.", program);
        using var process = Process.Start(new ProcessStartInfo(program, startArgs ?? Description.StartArgs ?? "") { WorkingDirectory = Id.Location, UseShellExecute = false });
        return Task.FromResult(process is not null);
    }

    public Task<bool> RemoveInstallation(bool interactive)
    {
        if (interactive && !Confirm($"Remove the installation '{Name}' in '{Id.Location}'?")) return Task.FromResult(false);
        Directory.Delete(Id.Location, true);
        return Task.FromResult(true);
    }

    /// <summary>Installs the newest version in the range ("FROM" or "FROM - TO") of the add-on from the channel's repositories, replacing an installed version.</summary>
    public async Task<bool> InstallPackages(string id, string range, bool interactive, string channel)
    {
        var bounds = range.Split(" - ", StringSplitOptions.TrimEntries).Select(SemanticVersion.Parse).ToArray();
        var package = _factory.Context.Packages().Where(p => p.Key.ToString() == id && p.Fits(channel, NumericId) && p.Version >= bounds[0] && (bounds.Length < 2 || p.Version <= bounds[1]))
                          .MaxBy(p => p.Version) ?? throw new KeyNotFoundException($"Add-on {id} {range} is in no package repository of channel '{channel}'.");
        if (interactive && !Confirm($"Install add-on {id} {package.Version} into '{Name}'?")) return false;
        // The repository's own awaits would come back to the caller's context (a UI thread that may wait for this): it runs on the pool.
        using var download = await Task.Run(() => package.Repository.Repository.GetContentAsync(package.Key, package.Version)).ConfigureAwait(false)
                             ?? throw new InvalidOperationException($"Add-on {id} {package.Version} could not be read.");
        Add(package.Repository.Repository.PackageHandler, download);
        return true;
    }

    /// <summary>Installs an add-on package file (its manifest names the add-on), replacing an installed version.</summary>
    public async Task<bool> InstallPackageFromFile(FileInfo file, bool interactive)
    {
        if (interactive && !Confirm($"Install add-on file '{file.Name}' into '{Name}'?")) return false;
        var environment = new InstallerEnvironment();
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) zip.CreateEntryFromFile(file.FullName, Path.ChangeExtension(file.Name, ".package"));
        stream.Position = 0;
        using var download = await RepositoryContentDownload.CreateFromStreamAsync(stream, null, environment.FileSystem, new AsyncContext(null, default)).ConfigureAwait(false);
        Add(new PackageHandler(environment), download);
        return true;
    }

    /// <summary>Uninstalls the add-on "ID/VERSION"; false when it is not installed.</summary>
    public Task<bool> UninstallPackages(string addOnId, bool interactive)
    {
        var addOn = Description.AddOns.FirstOrDefault(a => $"{a.Key}/{a.Version}" == addOnId);
        if (addOn is null || interactive && !Confirm($"Uninstall add-on {addOnId} from '{Name}'?")) return Task.FromResult(false);
        Remove(addOn);
        Save();
        return Task.FromResult(true);
    }

    /// <summary>Restores what is missing of the installation: the files of the setup it was made from, and its add-on packages (in their versions, from the channel's repositories).</summary>
    public async Task RepairAsync()
    {
        if (Description.SetupDirectory is { } setup && Directory.Exists(setup))
            foreach (var file in Directory.GetFiles(setup, "*", SearchOption.AllDirectories))
                if (Path.Combine(Id.Location, Path.GetRelativePath(setup, file)) is var target && !File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target);
                }
        foreach (var addOn in AddOns.Where(a => a.Status is AddOnStatus.Missing))
            await InstallPackages(addOn.AddOnKey.Value, $"{addOn.Version} - {addOn.Version}", false, Channel ?? PackageRepository.OnlineChannel).ConfigureAwait(false);
    }

    /// <summary>The add-on's description (from its manifest) and the package itself, taken out of the content download.</summary>
    internal static (AddOnDescription Description, byte[] Content) ReadAddOn(PackageHandler handler, RepositoryContentDownload download)
    {
        var manifest = handler.GetPackageManifest(download);
        var number = int.TryParse(manifest.Key?.Id2, out var n) ? n : throw new InvalidDataException($"The package {manifest.Key} is no add-on (its Id2 is no number).");
        using var ms = new MemoryStream();
        using (var package = handler.OpenPackage(download)) package.Stream.CopyTo(ms);
        var content = ms.ToArray();
        return (new AddOnDescription
        {
            Id = number, Key = manifest.Key!.ToString(), Version = manifest.Version.ToString(), Name = manifest.Name?.Neutral ?? manifest.Key.ToString(), Vendor = manifest.Vendor?.Neutral ?? "",
            Category = handler.GetTags(download).FirstOrDefault() ?? "", Hash = Convert.ToHexString(SHA256.HashData(content)), File = Path.Combine("AddOns", $"{number}.{manifest.Version}.package")
        }, content);
    }

    private void Add(PackageHandler handler, RepositoryContentDownload download)
    {
        var (addOn, content) = ReadAddOn(handler, download);
        foreach (var old in Description.AddOns.Where(a => a.Id == addOn.Id).ToList()) Remove(old);
        Directory.CreateDirectory(Path.Combine(Id.Location, "AddOns"));
        File.WriteAllBytes(Path.Combine(Id.Location, addOn.File), content);
        Description.AddOns.Add(addOn);
        Save();
    }

    private void Remove(AddOnDescription addOn)
    {
        File.Delete(Path.Combine(Id.Location, addOn.File));
        Description.AddOns.Remove(addOn);
    }

    internal void Save() => Description.Save(Id.Location);

    private static bool Confirm(string question)
    {
        Console.Write(question + " [y/N] ");
        return Console.ReadLine()?.Trim().ToLowerInvariant() is "y" or "yes";
    }
}
