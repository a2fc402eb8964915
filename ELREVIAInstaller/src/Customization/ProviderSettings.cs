using Newtonsoft.Json;

namespace ELREVIA.Installer.Customization;

/// <summary>A repository provider of the product customization, whose download settings are kept in SettingsFolder/SettingsFile.</summary>
public sealed record CustomProvider(string Name, string? SettingsFolder, string? SettingsFile);

/// <summary>The providers of the product customization; the uncustomized product has none.</summary>
public sealed class CustomProviders
{
    public List<CustomProvider> Providers { get; } = new();
}

public static class Custom
{
    public static CustomProviders Provider { get; } = new();
}

/// <summary>A provider's settings location, by the name of its settings folder.</summary>
public sealed class PackageManager
{
    public static PackageManager S { get; } = new();

    public CustomProvider FromName(string settingsFolder) =>
        Custom.Provider.Providers.FirstOrDefault(p => p.SettingsFolder == settingsFolder) ?? throw new KeyNotFoundException($"No provider keeps its settings in '{settingsFolder}'.");

    /// <summary>The plug-in (or type) definitions in the file: one "GUID" or "GUID=VERSION" a line.</summary>
    public IReadOnlyList<Services.GuidAndVersion> DeserializePlugins(string file) =>
        File.ReadAllLines(file).Select(l => l.Split('=', StringSplitOptions.TrimEntries)).Where(p => p[0].Length > 0)
            .Select(p => p.Length > 1 ? new Services.GuidAndVersion(p[0], p[1]) : new Services.GuidAndVersion(p[0])).ToList();
}

public sealed class DownloadSettings
{
    public bool UseTls12 { get; set; }
    public bool UseHttps { get; set; }
}

/// <summary>Reads and writes the providers' download settings (JSON).</summary>
public sealed class SetupManager
{
    public static SetupManager S { get; } = new();

    public DownloadSettings GetSettings(CustomProvider provider) =>
        File.Exists(PathOf(provider)) ? JsonConvert.DeserializeObject<DownloadSettings>(File.ReadAllText(PathOf(provider))) ?? new() : new();

    public void SaveSettings(CustomProvider provider, DownloadSettings settings)
    {
        Directory.CreateDirectory(provider.SettingsFolder!);
        File.WriteAllText(PathOf(provider), JsonConvert.SerializeObject(settings, Formatting.Indented));
    }

    private static string PathOf(CustomProvider provider) => Path.Combine(provider.SettingsFolder!, provider.SettingsFile!);
}
