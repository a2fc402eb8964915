using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace ELREVIA.Installer.WPF;

/// <summary>The window program's settings: the section "App" of the embedded app-settings.json.</summary>
public sealed class AppOptions
{
    public const string Section = "App";

    public bool StartFullscreen { get; set; }
    public bool ShowNavBar { get; set; } = true;
    public string? LogDirectory { get; set; } = DefaultLogDirectory;

    internal static string DefaultLogDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELREVIA", "Installer", "Logs");

    /// <summary>Read before the services start (the navigation bar is laid out first).</summary>
    public static bool GetShowNavBar()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = AppServices.GetResourceAssemblies(assembly, "app-settings.json").FirstOrDefault() is { } name ? assembly.GetManifestResourceStream(name) : null;
        return stream is null || new ConfigurationBuilder().AddJsonStream(stream).Build().GetSection(Section).Get<AppOptions>()?.ShowNavBar != false;
    }
}
