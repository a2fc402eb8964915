using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Repositories;

namespace ELREVIA.Installer.Models;

/// <summary>Missing: an installed add-on whose package file is gone from the installation.</summary>
public enum AddOnStatus { Valid, Missing }

/// <summary>An add-on as the add-on manager shows it: its package key and version, state and references.</summary>
public static class AddOnDetails
{
    extension(PackageKey key)
    {
        /// <summary>The key as package repositories and installations name it.</summary>
        public string Name => key.ToString();
    }

    extension(SemanticVersion version)
    {
        /// <summary>The version without pre-release and metadata.</summary>
        public SemanticVersion StandardVersion => new($"{version.Major}.{version.Minor}.{version.Patch}");
    }

    extension(AddOn addOn)
    {
        public PackageKey PackageKey => addOn.ArtifactId.Key;
        public SemanticVersion Version => addOn.AddOnVersion.Value;
        public AddOnStatus Status => addOn.Path is null || File.Exists(addOn.Path) ? AddOnStatus.Valid : AddOnStatus.Missing;
        /// <summary>The packages the installed add-on's manifest references; none for an add-on that is not installed.</summary>
        public ICollection<PackageReference> Dependencies => addOn.Path is { } file && File.Exists(file) ? ReadManifest(file).References ?? [] : [];
    }

    private static PackageManifest ReadManifest(string file)
    {
        using var download = LocalPackageHandler.OpenLocal(file).GetAwaiter().GetResult();
        return new PackageHandler(new InstallerEnvironment()).GetPackageManifest(download);
    }
}
