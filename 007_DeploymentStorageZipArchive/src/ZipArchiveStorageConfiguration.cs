/*
 * Holds the settings for zip storage: Path names the archive file to open.
 */
namespace Deployment.Storage.ZipArchive
{
    public class ZipArchiveStorageConfiguration
    {
        public string? Path { get; set; }
    }
}
