/*
 * Exposes the entries of a zip archive as a read-only object store, where each key is an entry's
 * full name and directory entries ending in "/" are skipped. Both constructors open the archive in
 * read mode, and every lookup or read of the shared archive happens inside one lock. Metadata
 * comes from streaming an entry through SHA-256, which gives its byte length and a lowercase hex
 * ETag. Content reads compute that metadata first, then copy the entry again into a
 * TemporaryStream. Write and delete calls throw NotSupportedException.
 */
using Deployment.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Storage.ZipArchive
{
    public sealed class ZipArchiveStorage : IStorage, IAsyncDisposable
    {
        private readonly System.IO.Compression.ZipArchive _archive;
        private readonly IFileSystem _fileSystem;
        private readonly object _lock = new object();

        public ZipArchiveStorage(Stream stream, bool leaveOpen, IFileSystem fileSystem)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // The archive owns the stream unless leaveOpen is true; with leaveOpen true, disposing
            // this storage leaves the caller's stream open.
            _archive = new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Read, leaveOpen);
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public ZipArchiveStorage(ZipArchiveStorageConfiguration configuration, IFileSystem fileSystem)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            if (configuration.Path == null)
                throw new ArgumentException($"{nameof(configuration.Path)} must be specified.", nameof(configuration));

            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));

            var fileStream = File.OpenRead(configuration.Path);
            try
            {
                // Passing leaveOpen as false gives the archive ownership of the file stream, so
                // DisposeAsync closes the file.
                _archive = new System.IO.Compression.ZipArchive(fileStream, ZipArchiveMode.Read, false);
            }
            catch
            {
                // If the file cannot be read as a zip, nothing owns the stream yet, so it is
                // closed here before the exception is rethrown.
                fileStream.Dispose();

                throw;
            }
        }

        public Task CopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken = default)
        {
            // The null check sits outside the async method, so a missing destination throws at the
            // call instead of inside the returned task.
            if (destinationStorage is null) throw new ArgumentNullException(nameof(destinationStorage));

            return DoCopyObjectAsync(sourceKey, destinationStorage, destinationKey, cancellationToken);
        }

        private async Task DoCopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken)
        {
            // The content and its temporary stream are disposed only after the destination has
            // finished reading them.
            using var content = await GetObjectContentAsync(sourceKey);

            await destinationStorage.CreateObjectAsync(destinationKey, content.Stream, cancellationToken);
        }

        public Task CreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This IStorage implementation is read-only.");
        }

        public Task DeleteObjectAsync(string key, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This IStorage implementation is read-only.");
        }

        public Task DeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("This IStorage implementation is read-only.");
        }

        public ValueTask DisposeAsync()
        {
            // Disposing the archive also closes its stream unless that stream was opened with
            // leaveOpen set to true.
            _archive?.Dispose();
            IsDisposed = true;

            return new ValueTask(Task.CompletedTask);
        }

        public IObservable<string> EnumerateObjects(string prefix)
        {
            string[] keys;

            lock (_lock)
            {
                // Keys are copied into an array while the lock is held, so subscribers iterate a
                // snapshot and never touch the archive. A null prefix matches every file entry.
                keys = _archive.Entries.Select(entry => entry.FullName).Where(key => !key.EndsWith("/")).Where(key => prefix == null || key.StartsWith(prefix)).ToArray();
            }

            return keys.ToObservable();
        }

        public Task<bool> ExistsObjectAsync(string key, CancellationToken cancellationToken = default)
        {
            // Null, empty and directory-style keys return false here instead of throwing, unlike
            // the metadata and content calls.
            if (key == null || key.Length == 0 || key.EndsWith("/"))
                return Task.FromResult(false);

            lock (_lock)
            {
                return Task.FromResult(_archive.SafeGetEntry(key) != null);
            }
        }

        public async Task<StorageObjectContent> GetObjectContentAsync(string key, string ifETagMismatch = default, CancellationToken cancellationToken = default)
        {
            var metadata = await GetObjectMetadataAsync(key, cancellationToken);
            // When the caller's ETag equals the current hash, no bytes are copied and the stream
            // is null. A computed ETag is never null, so the default argument always returns
            // content.
            if (metadata.ETag == ifETagMismatch)
                return new StorageObjectContent(metadata, null);

            lock (_lock)
            {
                // The entry is opened a second time here, after it was hashed. The copy is rewound
                // to position 0 so the caller reads from the start.
                using var entryStream = _archive.SafeGetEntry(key).Open();

                var ms = new TemporaryStream(_fileSystem, 1048576, true);
                entryStream.CopyTo(ms);
                ms.Position = 0;

                return new StorageObjectContent(metadata, ms);
            }
        }

        public async Task<StorageObjectMetadata> GetObjectMetadataAsync(string key, CancellationToken cancellationToken = default)
        {
            ValidateKey(key);

            // The directory check runs before this method takes the lock, because EnumerateObjects
            // acquires the same lock itself.
            if (await IsDirectoryAsync(key, cancellationToken))
                throw new StorageInvalidKeyException(nameof(key), "Key refers to a directory.");

            lock (_lock)
            {
                var entry = _archive.SafeGetEntry(key);
                if (entry == null)
                    throw new StorageNoSuchKeyException(nameof(key), "Object does not exist.");

                using var sha256 = SHA256.Create();

                // Length counts the bytes actually read rather than a stored size. Cancellation is
                // checked after each chunk of up to 81920 bytes.
                var buffer = new byte[81920];
                var length = 0;
                int read;
                using (var entryStream = entry.Open())
                {
                    sha256.Initialize();

                    while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        sha256.TransformBlock(buffer, 0, read, null, 0);
                        length += read;
                    }

                    // Finishing with an empty final block is what makes Hash hold the digest.
                    sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                }

                var lastModified = entry.LastWriteTime.UtcDateTime;
                // The 32-byte SHA-256 digest becomes 64 lowercase hex characters, for example
                // "e3b0…" with dashes removed.
                var eTag = BitConverter.ToString(sha256.Hash).Replace("-", "").ToLowerInvariant();

                return new StorageObjectMetadata(length, lastModified, eTag);
            }
        }

        public Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Only sets the flag, because the constructor has already opened the archive.
            IsInitialized = true;
            return Task.CompletedTask;
        }

        public bool IsReadOnly => true;
        public bool SupportsDirectDownloads => false;
        public bool IsInitialized { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Only null and empty keys are rejected here. Keys containing slashes are left to the
        /// directory check.
        /// </summary>
        private void ValidateKey(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            if(key.Length == 0)
                throw new ArgumentException("Key is empty.", nameof(key));
        }

        private Task<bool> IsDirectoryAsync(string key, CancellationToken cancellationToken)
        {
            // Both "docs" and "/docs/" become the prefix "docs/", which is true if any file entry
            // such as "docs/a.txt" exists under it. A folder whose only entry is "docs/" does not
            // count, because enumeration drops names ending in "/".
            return EnumerateObjects(key.Trim('/') + '/').Any().ToTask(cancellationToken);
        }

        public Task<Uri> GetDirectDownloadUriAsync(string key, string ifETagMismatch = null, CancellationToken cancellationToken = default)
        {
            // Direct downloads are not offered, which matches SupportsDirectDownloads being false.
            throw new NotSupportedException();
        }
    }
}
