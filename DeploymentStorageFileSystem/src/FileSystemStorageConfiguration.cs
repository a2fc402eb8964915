using System.IO.Abstractions;

namespace Deployment.Storage.FileSystem;

/// <summary>
/// Configuration for <see cref="FileSystemStorage"/>.
/// </summary>
public class FileSystemStorageConfiguration : StorageConfigurationBase
{
    /// <summary>
    /// The file system holding the objects; the builder fills in its own when none is set.
    /// </summary>
    public IFileSystem? FileSystem { get; set; }

    /// <summary>
    /// Existing directory under which each key is stored as a file, "a/b.txt" as "a/b.txt".
    /// </summary>
    public string? RootDirectory { get; set; }
}
