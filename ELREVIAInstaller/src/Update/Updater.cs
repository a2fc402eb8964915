using System.Reflection;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Configuration;

namespace ELREVIA.Installer.Update;

/// <summary>Refreshes one source of program updates before the latest version is looked up.</summary>
public interface IUpdateHandler
{
    string Name { get; }
    void Update();
}

/// <summary>Finds and fetches newer versions of the running program.</summary>
public interface IUpdater
{
    IReadOnlyDictionary<string, IUpdateHandler> UpdateHandlers { get; }
    Version InstalledVersion { get; }
    /// <summary>The newest version offered for <paramref name="assembly"/> (its own version when none is newer) and the archive it comes in (null then).</summary>
    Task<(Version Version, string? Archive)> GetLatestVersionAsync(Assembly assembly);
    /// <summary>Copies the newest archive to <paramref name="archivePath"/>, reporting percent done; false when there is none.</summary>
    Task<bool> UpdateAsync(Action<double> progress, string archivePath);
}

/// <summary>Program updates as archives "&lt;assembly name&gt;-&lt;version&gt;.zip" in the folder "Update:Directory" of the settings (relative to the program's folder).</summary>
public sealed class Updater(IConfiguration configuration, IEnumerable<IUpdateHandler> handlers) : IUpdater
{
    private string? _latestArchive;

    public IReadOnlyDictionary<string, IUpdateHandler> UpdateHandlers { get; } = handlers.ToDictionary(h => h.Name);
    public Version InstalledVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    public Task<(Version Version, string? Archive)> GetLatestVersionAsync(Assembly assembly)
    {
        var current = assembly.GetName();
        (Version Version, string? Archive) latest = (current.Version ?? new Version(0, 0), null);
        if (configuration["Update:Directory"] is { Length: > 0 } folder && Path.GetFullPath(folder, AppContext.BaseDirectory) is var dir && Directory.Exists(dir))
            foreach (var file in Directory.EnumerateFiles(dir, current.Name + "-*.zip"))
                if (Version.TryParse(Path.GetFileNameWithoutExtension(file)[(current.Name!.Length + 1)..], out var v) && v > latest.Version)
                    latest = (v, file);
        _latestArchive = latest.Archive;
        return Task.FromResult(latest);
    }

    public async Task<bool> UpdateAsync(Action<double> progress, string archivePath)
    {
        if (_latestArchive is null) return false;
        await using var source = File.OpenRead(_latestArchive);
        await using var target = File.Create(archivePath);
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            progress(source.Length == 0 ? 100 : 100.0 * source.Position / source.Length);
        }
        return true;
    }
}

/// <summary>Sent when the program starts updating itself to <see cref="Version"/>.</summary>
public sealed record UpdateApplicationMessage(Version Version)
{
    public static UpdateApplicationMessage CreateNew(Version version) => new(version);
}

/// <summary>The provider of installation updates; it has nothing to do without an <see cref="IUpdater"/>.</summary>
public sealed class UpdateInstallationProvier(IInstallationProvider inner) : InstallationProviderDecorator(inner);

public static class UpdateExtensions
{
    /// <summary>"major.minor", e.g. 1.2 for 1.2.3.4.</summary>
    public static string ToShortString(this Version version) => version.ToString(2);
    public static int ToInt32(this double percent) => (int)Math.Round(percent);
}
