using ELREVIA.Installer.Customization;

namespace ELREVIA.Installer.Models;

public sealed record ProjectToolset(string Directory);

/// <summary>A project kept in an installation's "Projects" folder, and the installation (toolset) it belongs to.</summary>
public sealed record InstallationProject(string ProjectPath, ProjectToolset TargetToolset);

/// <summary>An installation's connection settings and projects.</summary>
public sealed partial class Installation
{
    public const string ProjectsFolder = "Projects";

    /// <summary>The connection settings (a <see cref="Customization.Settings"/>), kept in installation.json; a change is saved at once.</summary>
    public object Settings
    {
        get
        {
            var settings = Description.Settings ??= new Settings();
            settings.Changed = Save;
            return settings;
        }
    }

    /// <summary>The project files (*.project) in the installation's Projects folder.</summary>
    public IEnumerable<InstallationProject> ListProjects()
    {
        var folder = Path.Combine(Id.Location, ProjectsFolder);
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.project", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(p => new InstallationProject(p, new ProjectToolset(Id.Location)))
            : [];
    }

    /// <summary>Copies a project of the installation in <paramref name="toolsetDirectory"/> into this installation's Projects folder, at the same place.</summary>
    public async Task CopyProject(string projectPath, string toolsetDirectory, bool overwrite)
    {
        var relative = Path.GetRelativePath(Path.Combine(toolsetDirectory, ProjectsFolder), projectPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) relative = Path.GetFileName(projectPath);
        var target = Path.Combine(Id.Location, ProjectsFolder, relative);
        if (File.Exists(target) && !overwrite) throw new IOException($"The project '{target}' already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using var source = File.OpenRead(projectPath);
        await using var destination = File.Create(target);
        await source.CopyToAsync(destination).ConfigureAwait(false);
    }
}
