// Stand-in for the package manager's interfaces (not in this repository), which the installer integration
// calls: the installed packages with the plug-ins they brought. No package manager runs in this build, so
// no system instance implements IPackageManager.
using System;

namespace PELTELOR.ElreVia.PackageManagement
{
    public interface ILocalizedString
    {
        string NeutralString { get; }
    }

    public interface IPluginInfo
    {
        Guid PluginGuid { get; }
        Version PluginVersion { get; }
    }

    public interface IPackageInstallationInfo2
    {
        Guid Id { get; }
        ILocalizedString Name { get; }
        Version Version { get; }
        IPluginInfo[] PluginInfos { get; }
    }

    public interface IPackageManager
    {
        IPackageInstallationInfo2[] GetAllInstalledPackages();
    }
}
