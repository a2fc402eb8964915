namespace ELREVIA.Installer.Services;

/// <summary>Questions about packages and the installations they go into.</summary>
public static class InstallationService
{
    public abstract record QueryPackageResult;
    /// <summary>The package file's add-on is installed in this very version.</summary>
    public sealed record InstalledPackageFound(Models.AddOn InstalledPackageInfo) : QueryPackageResult;
    /// <summary>Another version of the package file's add-on is installed.</summary>
    public sealed record VersionConflict(Models.AddOn ConflictingInstalledPackage) : QueryPackageResult;

    /// <summary>Whether the add-on of the package file (its manifest names it) is in the installation already; null when it is not.</summary>
    public static QueryPackageResult? QueryPackage(Models.Installation installation, string packageFilePath)
    {
        var manifest = LocalPackageHandler.ReadManifest(packageFilePath);
        if (installation.AddOns.FirstOrDefault(a => a.AddOnKey.Value == manifest.Key?.ToString()) is not { } installed)
            return null;
        return installed.AddOnVersion.Value == manifest.Version ? new InstalledPackageFound(installed) : new VersionConflict(installed);
    }

    /// <summary>"name version", as messages show an add-on.</summary>
    public static string ToDisplayString(this Models.AddOn addOn) => $"{addOn.AddOnName.Value} {addOn.AddOnVersion.Value}";
}
