using System.IO.Abstractions;

namespace Deployment.Common;

public static class FileSystemExtensions
{
    /// <summary>
    /// Deletes the directory with everything in it, read-only files too; a missing directory is no error.
    /// </summary>
    public static void SafeDirectoryDelete(this IFileSystem fileSystem, string path)
    {
        if (!fileSystem.Directory.Exists(path)) return;
        foreach (var file in fileSystem.Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            fileSystem.File.SetAttributes(file, FileAttributes.Normal);
        fileSystem.Directory.Delete(path, true);
    }
}
