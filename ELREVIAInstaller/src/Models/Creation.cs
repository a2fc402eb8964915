namespace ELREVIA.Installer.Models;

public enum Priority { Default, Internal }

/// <summary>Settings applied to an installation being created.</summary>
public sealed class InstallationOptions
{
    public Priority Priority { get; set; }
    public string Name { get; set; } = "default";
}

/// <summary>Where an installation goes: a folder named after the installation inside a parent folder, or exactly a given folder.</summary>
public sealed class InstallationLocation
{
    private readonly string _folder;
    private readonly bool _isParent;

    private InstallationLocation(string folder, bool isParent) { _folder = folder; _isParent = isParent; }

    public static InstallationLocation FromAdditionalFolder(string parentFolder) => new(parentFolder, true);
    public static InstallationLocation FromCustomFolder(DirectoryInfo folder) => new(folder.FullName, false);

    public string Resolve(string name) => _isParent ? Path.Combine(_folder, name) : _folder;
}

public enum SetupArtifactsPath { Settings, Programdata, Registry, Users, Applications }

/// <summary>The known parent folders of installations.</summary>
public static class InstallationPathResolver
{
    /// <summary>"Installer:InstallationsFolder" from the settings file, relative to the program's folder.</summary>
    public static string? SettingsFolder { get; set; }

    public static bool TryResolve(SetupArtifactsPath source, out string additional)
    {
        additional = source switch
        {
            SetupArtifactsPath.Settings => SettingsFolder ?? "",
            SetupArtifactsPath.Programdata => Combine(Environment.SpecialFolder.CommonApplicationData, "Installations"),
            SetupArtifactsPath.Users => Combine(Environment.SpecialFolder.LocalApplicationData, "Installations"),
            SetupArtifactsPath.Applications => Combine(Environment.SpecialFolder.ProgramFiles, ""),
            _ => "" // no registry here: the installer keeps no registry entries
        };
        // Shared folders count only where they already exist; the user's own folder always does.
        return additional.Length > 0 && (source is SetupArtifactsPath.Settings or SetupArtifactsPath.Users || Directory.Exists(additional));
    }

    private static string Combine(Environment.SpecialFolder folder, string sub)
    {
        var root = Environment.GetFolderPath(folder);
        return root.Length == 0 ? "" : Path.Combine(root, ProductId.DefaultProductName, sub);
    }
}

/// <summary>The add-ons (by number) to put into a new installation.</summary>
public sealed class PluginSet
{
    public ICollection<int> Installed { get; } = new List<int>();

    /// <summary>Numbers separated by line breaks, commas or semicolons.</summary>
    public static PluginSet Parse(string text)
    {
        var set = new PluginSet();
        foreach (var s in text.Split(new[] { '\n', '\r', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            set.Installed.Add(int.TryParse(s, out var n) ? n : throw new FormatException($"'{s}' is not an add-on number."));
        return set;
    }

    public Task<IReadOnlyCollection<int>> ReadInfo(OperatingSystem system) =>
        Task.FromResult<IReadOnlyCollection<int>>(Installed.Distinct().OrderBy(i => i).ToList());
}

/// <summary>A choice offered to the user: numbered options, one of them the default.</summary>
public sealed class PromptSettings(string message, string title, int defaultOption)
{
    public string Message { get; } = message;
    public string Title { get; } = title;
    public int Default { get; } = defaultOption;
    public PromptOptions Options { get; } = new();

    public PromptSettings Initialize() =>
        Options.Any(o => o.Key == Default) ? this : throw new InvalidOperationException($"Prompt '{Title}' has no option {Default}.");
}

public sealed record PromptOption(int Key, string Value, string Description);

public sealed class PromptOptions : List<PromptOption>
{
    public void Add(int key, string value, string description) => Add(new PromptOption(key, value, description));
}
