namespace Deployment.Storage;

/// <summary>
/// Content of an object stored in a storage.
/// </summary>
public sealed class StorageObjectContent : IDisposable
{
    /// <summary>
    /// The instance takes ownership of the stream and disposes it in Dispose.
    /// </summary>
    public StorageObjectContent(StorageObjectMetadata metadata, Stream stream)
    {
        Metadata = metadata;
        Stream = stream;
    }

    public StorageObjectMetadata Metadata { get; }

    public Stream? Stream { get; private set; }

    public void Dispose()
    {
        // Calling Dispose again does nothing, since Stream is null after the first call.
        Stream?.Dispose();
        Stream = null;
    }
}
