namespace Deployment.Storage;

/// <summary>
/// Metadata of an object stored in a storage.
/// </summary>
public class StorageObjectMetadata
{
    /// <summary>
    /// Values are stored as given, with no checks on size or ETag.
    /// </summary>
    public StorageObjectMetadata(long size, DateTime lastModified, string etag)
    {
        Size = size;
        LastModified = lastModified;
        ETag = etag;
    }

    public long Size { get; }

    public DateTime LastModified { get; }

    public string ETag { get; }
}
