using System.Diagnostics;

namespace ELREVIA.Installer.Services;

/// <summary>Access to the operating system shell: opening files and path handling.</summary>
public interface IShellService
{
    void ShowInTextEditor(string filePath);
    string? GetDirectoryName(string path);
    AssemblyInformation AssemblyInformation => AssemblyInformation.Entry;
}

public sealed class ShellService : IShellService
{
    /// <summary>Opens the file (relative paths: beside the program) with the program the shell associates with it (a text editor for .txt files).</summary>
    public void ShowInTextEditor(string filePath)
        => Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, filePath)) { UseShellExecute = true })?.Dispose();

    public string? GetDirectoryName(string path) => Path.GetDirectoryName(path);
}
