using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Storage;

/// <summary>
/// Blob storage interface.
/// </summary>
public interface IStorage : IAsyncDisposable
{
    /// <summary>
    /// Initializes the storage.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    #region Basic operations

    /// <summary>
    /// Asynchronously enumerates the storage objects of the storage.
    /// </summary>
    /// <param name="prefix">The optional prefix to be used.</param>
    /// <returns>An observable for enumeration.</returns>
    IObservable<string> EnumerateObjects(string? prefix = null);

    /// <summary>
    /// Determines whether an object exists in the storage.
    /// </summary>
    /// <param name="key">The key to be used.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<bool> ExistsObjectAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an object's metadata from the storage.
    /// </summary>
    /// <param name="key">The key to be used.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<StorageObjectMetadata> GetObjectMetadataAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an object's content from the storage.
    /// </summary>
    /// <param name="key">The key to be used.</param>
    /// <param name="ifETagMismatch">
    /// If not null, an object stream will only be returned if its ETag differs from the specified one.<br />
    /// Otherwise, null will be returned for the stream.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<StorageObjectContent> GetObjectContentAsync(string key, string? ifETagMismatch = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies a storage object to a new object with the given key.
    /// </summary>
    /// <param name="sourceKey">The key of the object to be copied.</param>
    /// <param name="destinationStorage">The storage of the object to be copied.</param>
    /// <param name="destinationKey">The destination key.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Nothing.</returns>
    Task CopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a storage object.
    /// </summary>
    /// <param name="key">The key to be deleted.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DeleteObjectAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes multiple storage object at once.
    /// </summary>
    /// <param name="keys">The keys to be deleted.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a new object to the storage.
    /// </summary>
    /// <param name="key">The key to be used.</param>
    /// <param name="stream">The stream to be uploaded.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task CreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken = default);
    #endregion

    /// <summary>
    /// Gets a value indicating whether the storage is read-only.
    /// </summary>
    bool IsReadOnly { get; }

    /// <summary>
    /// Determines whether the storage supports generating direct download URIs for its objects.
    /// </summary>
    bool SupportsDirectDownloads { get; }

    /// <summary>
    /// Gets a direct download URI for retrieving an object.
    /// </summary>
    /// <remarks>Must only be called if <see cref="SupportsDirectDownloads"/> is true.</remarks>
    /// <param name="key">The key to be used.</param>
    /// <param name="ifETagMismatch">
    /// If not null, object stream will only be returned if its ETag differs from the specified one.<br />
    /// Otherwise, null will be returned for the stream.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The direct download URI or null if direct downloading is not possible for the current storage or object.</returns>
    Task<Uri?> GetDirectDownloadUriAsync(string key, string? ifETagMismatch = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a value indicating whether the storage has been initialized already.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Gets a value indicating whether the storage has been disposed already.
    /// </summary>
    bool IsDisposed { get; }
}
