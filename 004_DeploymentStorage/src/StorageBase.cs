/*
 * Implements the storage lifecycle once for all backends: each public member checks the
 * IsInitialized and IsDisposed flags, then forwards to a protected abstract Do method that a
 * subclass supplies. InitializeAsync must be called exactly once before any other operation, and
 * once DisposeAsync has completed every operation throws ObjectDisposedException. The base class
 * runs no storage logic of its own, so results, key validation and errors come from the subclass.
 */
using System.Collections.Concurrent;
using System.IO.Abstractions;

namespace Deployment.Storage;

/// <summary>
/// Basic implementation of the <see cref="IStorage"/> interface.
/// </summary>
public abstract class StorageBase : IStorage
{
    public bool IsInitialized { get; private set; }
    public bool IsDisposed { get; private set; }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (IsDisposed) { throw new ObjectDisposedException("This storage has already been disposed."); }
        if (IsInitialized) { throw new InvalidOperationException("This storage has already been initialized yet."); }
        // The flag is set before DoInitializeAsync runs, so a second call throws even if the first
        // one failed or was cancelled, and other operations pass the state check while
        // initialization is still in progress.
        IsInitialized = true;
        return DoInitializeAsync(cancellationToken);
    }

    public Task CopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken = default)
    {
        // The state check runs synchronously, so a misuse exception is thrown by the call itself
        // rather than stored in the returned Task.
        AssertOperationalState();
        return DoCopyObjectAsync(sourceKey, destinationStorage, destinationKey, cancellationToken);
    }

    public Task CreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken = default)
    {
        AssertOperationalState();
        return DoCreateObjectAsync(key, stream, cancellationToken);
    }

    public Task DeleteObjectAsync(string key, CancellationToken cancellationToken = default)
    {
        AssertOperationalState();
        return DoDeleteObjectAsync(key, cancellationToken);
    }

    public Task DeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        AssertOperationalState();
        return DoDeleteObjectsAsync(keys, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        // Disposing requires an initialized, undisposed storage: disposing before InitializeAsync
        // throws InvalidOperationException, and disposing again after completion throws
        // ObjectDisposedException.
        AssertOperationalState();
        return new ValueTask(AsyncDisposeAsync());
    }

    private async Task AsyncDisposeAsync()
    {
        await DoDisposeAsync();
        // The flag is set only after DoDisposeAsync succeeds; if it throws, the storage still
        // counts as undisposed and disposal can be retried.
        IsDisposed = true;
    }

    public IObservable<string> EnumerateObjects(string? prefix = null)
    {
        AssertOperationalState();
        // The check runs when the observable is requested, not when it is subscribed, so a later
        // disposal is not detected here.
        return DoEnumerateObjects(prefix);
    }

    public Task<bool> ExistsObjectAsync(string key, CancellationToken cancellationToken = default)
    {
        AssertOperationalState();
        return DoesExistObjectAsync(key, cancellationToken);
    }

    public Task<Uri?> GetDirectDownloadUriAsync(string key, string? ifETagMismatch = null, CancellationToken cancellationToken = default)
    {
        AssertOperationalState();
        return DoGetDirectDownloadUriAsync(key, ifETagMismatch, cancellationToken);
    }

    public Task<StorageObjectContent> GetObjectContentAsync(string key, string? ifETagMismatch = null, CancellationToken cancellationToken = default)
    {
        AssertOperationalState();
        return DoGetObjectContentAsync(key, ifETagMismatch, cancellationToken);
    }

    public Task<StorageObjectMetadata> GetObjectMetadataAsync(string key, CancellationToken cancellationToken = default)
    {
        AssertOperationalState();
        return DoGetObjectMetadataAsync(key, cancellationToken);
    }

    private void AssertOperationalState()
    {
        // Disposal is checked first, so a disposed storage always reports ObjectDisposedException
        // regardless of its initialization state.
        if (IsDisposed) { throw new ObjectDisposedException("This storage has already been disposed."); }
        if (!IsInitialized)
        { throw new InvalidOperationException("This storage has not been initialized yet."); }
    }

    /// <summary>
    /// The base class does not consult IsReadOnly; write operations are forwarded regardless, and a
    /// subclass must enforce it if needed.
    /// </summary>
    public abstract bool IsReadOnly { get; }

    public abstract bool SupportsDirectDownloads { get; }

    protected abstract Task DoCopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken);

    protected abstract Task DoCreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken);

    protected abstract Task DoDeleteObjectAsync(string key, CancellationToken cancellationToken);

    protected abstract Task DoDeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken);

    protected abstract Task DoDisposeAsync();

    protected abstract IObservable<string> DoEnumerateObjects(string? prefix);

    protected abstract Task<bool> DoesExistObjectAsync(string key, CancellationToken cancellationToken);

    protected abstract Task<Uri?> DoGetDirectDownloadUriAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken);

    protected abstract Task<StorageObjectContent> DoGetObjectContentAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken);

    protected abstract Task<StorageObjectMetadata> DoGetObjectMetadataAsync(string key, CancellationToken cancellationToken);

    protected abstract Task DoInitializeAsync(CancellationToken cancellationToken);
}
