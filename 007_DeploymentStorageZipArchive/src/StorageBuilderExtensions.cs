/*
 * Adds a zip archive storage option to StorageBuilder by passing the name "ZipArchive" and a
 * factory for ZipArchiveStorage.
 */
namespace Deployment.Storage.ZipArchive
{
    public static class StorageBuilderExtensions
    {
        public static StorageBuilder UseZipArchive(this StorageBuilder storageBuilder)
        {
            return storageBuilder.Use<ZipArchiveStorageConfiguration>("ZipArchive", (config, fs) => new ZipArchiveStorage(config, fs));
        }
    }
}
