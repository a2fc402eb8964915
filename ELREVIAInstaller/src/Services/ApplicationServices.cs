using System.ServiceProcess;
using ELREVIA.Installer.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Services;

/// <summary>The clock, so that time-dependent views can be tested.</summary>
public interface ITime
{
    DateTime Now { get; }
}

public sealed class SystemTime : ITime
{
    public DateTime Now => DateTime.Now;
}

/// <summary>The installer's own settings: the user's settings file and the folders it works in.</summary>
public interface ISettingsProvider
{
    bool SettingsLoaded { get; }
    /// <summary>Reads the settings file "NAME.json" in the user's installer folder (missing: empty settings).</summary>
    void Load(string name);
    /// <summary>Where the user's files are opened from and saved to.</summary>
    string WorkingDir { get; }
    /// <summary>The installation the installer belongs to ("Installer:InstallationName").</summary>
    string? InstallationName { get; }
    /// <summary>The version of that installation ("Installer:Version").</summary>
    string? ValreFenVersion { get; }
    /// <summary>The key of the package that updates the installer itself.</summary>
    string ManagerPackageKey { get; }
    /// <summary>A value of the settings file loaded last.</summary>
    string? Get(string key);
    /// <summary>Changes a value of the settings file loaded last and saves it.</summary>
    void Set(string key, string? value);
    /// <summary>The user may add and switch add-on channels ("AllowAddOnChannelsChanges": true).</summary>
    bool AllowAddOnChannelsChanges => bool.TryParse(Get(nameof(AllowAddOnChannelsChanges)), out var allow) && allow;
}

public sealed class SettingsProvider : ISettingsProvider
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductId.DefaultProductName, "Installer");
    private readonly IConfiguration configuration;
    private Dictionary<string, string?> _values = new();
    private string? _file;

    /// <summary>The user's settings file "settings.json" is read at once, so the views that need the settings find them loaded.</summary>
    public SettingsProvider(IConfiguration configuration)
    {
        this.configuration = configuration;
        Load("settings");
    }

    public bool SettingsLoaded { get; private set; }

    public void Load(string name)
    {
        var file = _file = Path.Combine(Folder, name + ".json");
        _values = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string?>>(File.ReadAllText(file)) ?? new() : new();
        SettingsLoaded = true;
    }

    public string WorkingDir => Get(nameof(WorkingDir)) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    public string? InstallationName => Get(nameof(InstallationName));
    public string? ValreFenVersion => Get("Version");
    public string ManagerPackageKey => Get(nameof(ManagerPackageKey)) ?? "Elrevia.Package.Manager";

    public void Set(string key, string? value)
    {
        _values[key] = value;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(_file ?? Path.Combine(Folder, "settings.json"), JsonConvert.SerializeObject(_values, Formatting.Indented));
    }

    /// <summary>The user's settings file first, then the host's "Installer" section.</summary>
    public string? Get(string key) => _values.TryGetValue(key, out var value) && value is not null ? value : configuration[$"Installer:{key}"];

    public override string ToString() => $"InstallationName={InstallationName}, Version={ValreFenVersion}";
}

/// <summary>The installer's Windows services (gateway and control runtime) as the settings page sees them.</summary>
public interface IServiceConfiguration
{
    /// <summary>The names of the installer's services.</summary>
    IReadOnlyList<string> Services { get; }
    /// <summary>Every service is installed and running.</summary>
    bool IsReady { get; }
    /// <summary>Every service is installed.</summary>
    bool IsInstalled { get; }
    /// <summary>The installer runs elevated, so it may change services.</summary>
    bool IsElevated { get; }
}

public sealed class ServiceConfiguration(IConfiguration configuration) : IServiceConfiguration
{
    public IReadOnlyList<string> Services => configuration.GetSection("Installer:Services").Get<string[]>() ?? [];
    public bool IsReady => IsInstalled && Services.All(s => Status(s) == ServiceControllerStatus.Running);
    public bool IsInstalled => Services.Count > 0 && Services.All(s => Status(s) is not null);
    public bool IsElevated => Environment.IsPrivilegedProcess;

    /// <summary>The service's state; null where it is not installed (or on systems without Windows services).</summary>
    private static ServiceControllerStatus? Status(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var controller = new ServiceController(name);
            return controller.Status;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}

/// <summary>The add-on packages of the configured package repositories.</summary>
public interface IPackageDBContext
{
    /// <summary>The add-on (package key NAME) in the version "=VERSION"; null when no repository holds it.</summary>
    Task<Models.AddOn?> GetPackageNoDependencies(string name, string version);
}

public sealed class PackageDBContext : IPackageDBContext
{
    public async Task<Models.AddOn?> GetPackageNoDependencies(string name, string version)
    {
        var context = InstallerContext.Current ?? throw new InvalidOperationException("No package repositories are configured.");
        var wanted = Deployment.Repository.Versioning.SemanticVersion.Parse(version.TrimStart('=').Trim());
        var package = context.Packages().FirstOrDefault(p => p.Key.ToString() == name && p.Version == wanted);
        if (package is null) return null;
        using var download = await package.Repository.Repository.GetContentAsync(package.Key, package.Version).ConfigureAwait(false);
        if (download is null) return null;
        var (d, _) = Installation.ReadAddOn(package.Repository.Repository.PackageHandler, download);
        return new Models.AddOn(new AddOnKey(d.Id, d.Key), new AddOnVersion(wanted), new AddOnName(d.Name), new AddOnVendor(d.Vendor), d.Category, d.Hash,
            () => context.Packages().Any(p => p.Key.Equals(package.Key) && p.Version > wanted));
    }
}

public enum InstallationResult { Success, Failed }

/// <summary>Installs packages into the installation the installer belongs to.</summary>
public interface IPackageManagerService
{
    InstallationResult Install(PackageInfo[] packages);
}

public sealed class PackageManagerService(IInstallationTarget target, ISettingsProvider settings, ILocalPackageHandler localPackages) : IPackageManagerService
{
    public InstallationResult Install(PackageInfo[] packages)
    {
        var installation = target.GetInstallations().FirstOrDefault(i => i.Name == settings.InstallationName) ?? target.FindInstallation();
        foreach (var package in packages)
            if (!installation.InstallPackage(localPackages.GetLocalPackagePath(package)).GetAwaiter().GetResult())
                return InstallationResult.Failed;
        return InstallationResult.Success;
    }
}
