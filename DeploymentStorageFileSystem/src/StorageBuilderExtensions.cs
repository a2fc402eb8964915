namespace Deployment.Storage.FileSystem;

/// <summary>
/// Fluent interface builder extensions for <see cref="StorageBuilder"/>.
/// </summary>
public static class StorageBuilderExtensions
{
    /// <summary>
    /// Includes support for file-system storage in the builder.
    /// </summary>
    public static StorageBuilder UseFileSystem(this StorageBuilder storageBuilder)
        => storageBuilder.Use<FileSystemStorageConfiguration>("FileSystem", (config, fs) =>
        {
            config.FileSystem ??= fs;
            return new FileSystemStorage(config);
        });
}
