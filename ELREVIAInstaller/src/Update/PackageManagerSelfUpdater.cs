/*
 * Compares the newest version the updater reports with the installed one and downloads a newer
 * installer archive into a fixed temp path, recording the outcome. Reverting deletes that archive.
 * Every updater call is waited on synchronously.
 */
using System.Reflection;
using ELREVIA.Installer.Update;

namespace ELREVIA.Installer.Services;

public enum PackageManagerUpdateResult { NotNeeded, Needed, Updated, Failed, Reverted }

/// <summary>Updates the installer (the package manager) itself before it installs packages.</summary>
public interface IPackageManagerSelfUpdater
{
    PackageManagerUpdateResult UpdateNeeded { get; }
    PackageManagerUpdateResult UpdateResult { get; }
    void TryPackageManagerUpdate();
    void RevertPackageManagerUpdate();
}

/// <summary>Fetches the newest installer archive the updater offers into the temp folder, where the next start takes it from.</summary>
public sealed class PackageManagerSelfUpdater(IUpdater updater) : IPackageManagerSelfUpdater
{
    /// <summary>
    /// The path is computed once per process from the user's temp folder.
    /// </summary>
    public static readonly string Archive = Path.Combine(Path.GetTempPath(), "ELREVIA", "installer-update.zip");

    /// <summary>
    /// Each read asks the updater again, using the entry assembly or, when there is none, this
    /// assembly. Only a strictly greater version counts as needed.
    /// </summary>
    public PackageManagerUpdateResult UpdateNeeded =>
        updater.GetLatestVersionAsync(Assembly.GetEntryAssembly() ?? typeof(PackageManagerSelfUpdater).Assembly).GetAwaiter().GetResult().Version > updater.InstalledVersion
            ? PackageManagerUpdateResult.Needed : PackageManagerUpdateResult.NotNeeded;

    /// <summary>
    /// The value stays NotNeeded until an update is attempted or reverted.
    /// </summary>
    public PackageManagerUpdateResult UpdateResult { get; private set; } = PackageManagerUpdateResult.NotNeeded;

    public void TryPackageManagerUpdate()
    {
        // This check queries the updater once more before downloading.
        if (UpdateNeeded is PackageManagerUpdateResult.NotNeeded) return;
        // The ELREVIA temp folder is created first so the archive can be written into it.
        Directory.CreateDirectory(Path.GetDirectoryName(Archive)!);
        // Download progress is ignored; the updater's boolean outcome chooses between Updated and
        // Failed.
        UpdateResult = updater.UpdateAsync(_ => { }, Archive).GetAwaiter().GetResult() ? PackageManagerUpdateResult.Updated : PackageManagerUpdateResult.Failed;
    }

    public void RevertPackageManagerUpdate()
    {
        File.Delete(Archive);
        // The result becomes Reverted whatever the earlier outcome was.
        UpdateResult = PackageManagerUpdateResult.Reverted;
    }
}
