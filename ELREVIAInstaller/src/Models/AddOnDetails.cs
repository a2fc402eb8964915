using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Models;

/// <summary>Missing: an installed add-on whose package file is gone from the installation.</summary>
public enum AddOnStatus { Valid, Missing }

/// <summary>Package keys and versions as the add-on manager shows them.</summary>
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
}
