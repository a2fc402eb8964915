using System;

namespace PELTELOR.ElreVia.PackageManagement
{
    /// <summary>A text in the language of the user interface.</summary>
    public interface ILocalizedText
    {
        string LocalizedString { get; }
    }

    /// <summary>An installable package.</summary>
    public interface IPackage
    {
        Guid Id { get; }
        Version Version { get; }
        ILocalizedText Name { get; }
    }

    /// <summary>One thing a package installs.</summary>
    public interface IItem
    {
        string GetKindText();
        string GetDataText();
    }

    /// <summary>One action run after a package was installed.</summary>
    public interface IPostInstallAction
    {
        string GetKindText();
        string GetDataText();
    }

    /// <summary>The package needs a newer package manager than the running one.</summary>
    public class PackageManagerOutOfDateException : Exception
    {
        public PackageManagerOutOfDateException(Version currentVersion, Version requestedVersion)
            : base(string.Format(Properties.Resources.PackageManagerOutOfDate, currentVersion, requestedVersion))
        {
        }
    }
}
