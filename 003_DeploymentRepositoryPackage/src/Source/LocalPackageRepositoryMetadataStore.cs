/*
 * Caches extracted package metadata in a separate storage, one object per package storage key and
 * object ETag. Reads go through LocalPackageRepositoryFallbackUtil, so a miss runs the caller's
 * analysis callback and reads once more, returning null if still absent. Failures never escape: a
 * failed read counts as a miss and a failed write is dropped.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Storage;

namespace Deployment.Repository.Package.Source;

internal class LocalPackageRepositoryMetadataStore
{
    private readonly IStorage _metadataStorage;
    private readonly IFileSystem _fileSystem;

    public LocalPackageRepositoryMetadataStore(IStorage metadataStorage, IFileSystem fileSystem)
    {
        _metadataStorage = metadataStorage ?? throw new ArgumentNullException(nameof(metadataStorage));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public IStorage Storage => _metadataStorage;

    public Task<TemporaryStream> GetMetadataAsync(string storageKey, string etag, Func<Task> whenNotExists, CancellationToken cancellationToken)
    {
        return LocalPackageRepositoryFallbackUtil.ExecuteAsync(
            () => Task.CompletedTask,
            () => DoGetMetadataAsync(storageKey, etag, cancellationToken),
            whenNotExists,
            null);
    }

    private async Task<(TemporaryStream, bool)> DoGetMetadataAsync(string storageKey, string etag, CancellationToken cancellationToken)
    {
        try
        {
            string objectName = GetFileName(storageKey, etag, "meta");

            // Throws when the object is missing, which the catch below turns into a miss.
            using(var soc = await _metadataStorage.GetObjectContentAsync(objectName, cancellationToken: cancellationToken))
            {
                var result = new TemporaryStream(_fileSystem);
                await soc.Stream.CopyToAsync(result, cancellationToken: cancellationToken);
                result.Position = 0; // be prepared to read something from the beginning

                return (result, true);
            }
        }
        catch
        {
            // Every failure, including a missing object or a null ETag, reports a miss so the
            // fallback runs.
            return (null, false);
        }
    }

    public async Task UpdateMetadataAsync(string storageKey, string etag, TemporaryStream stream, CancellationToken cancellationToken)
    {
        try
        {
            // Storage is initialized lazily before the first write.
            if(!_metadataStorage.IsInitialized)
            {
                await _metadataStorage.InitializeAsync(cancellationToken);
            }

            string objectName = GetFileName(storageKey, etag, "meta");
            await _metadataStorage.CreateObjectAsync(objectName, stream, cancellationToken);
        }
        catch
        {
            // Intentional (faulty update of metadata store shall not raise an exception)
        }
    }

    /// <summary>
    /// Builds the object name from the package folder plus the first 8 hex characters of the
    /// SHA-256 of the ETag. For example, "a/b/1.0.0/x.package" gives "a/b/1.0.0/&lt;8
    /// hex&gt;.meta". A changed ETag therefore addresses a different object, and older entries are
    /// never read.
    /// </summary>
    private static string GetFileName(string storageKey, string etag, string kind)
    {
        using(var sha256 = System.Security.Cryptography.SHA256.Create())
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(etag);
            etag = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant().Substring(0, 8);
        }

        string[] tokens = storageKey.Split(new[] { '/' });
        string storageFolder = string.Join("/", tokens.Take(tokens.Length - 1));

        return $"{storageFolder}/{etag}.{kind}";
    }
}
