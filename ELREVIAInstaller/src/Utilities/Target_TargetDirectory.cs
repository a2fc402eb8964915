namespace ELREVIA.Installer.Utilities;

/// <summary>
/// The setup (a setup folder, or a file in it) and the folder to install it to. With a reader, the user
/// types the destination folder into it (an empty line keeps the given one).
/// </summary>
public sealed class Target_TargetDirectory(FileInfo source, DirectoryInfo? destination, TextReader? reader)
{
    public DirectoryInfo SetupDirectory => Directory.Exists(source.FullName) ? new DirectoryInfo(source.FullName) : source.Directory!;

    internal string? GetDestination(string? installationPath)
    {
        var typed = reader?.ReadLine()?.Trim();
        return !string.IsNullOrEmpty(typed) ? Path.GetFullPath(typed) : installationPath ?? destination?.FullName;
    }
}
