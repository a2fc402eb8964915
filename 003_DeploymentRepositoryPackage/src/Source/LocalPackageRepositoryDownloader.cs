/*
 * Serves content and metadata downloads for a local package repository. It first resolves a key
 * and version to a storage key through the shared id table. If the lookup misses, the repository's
 * version enumeration runs once and the lookup is retried; a still-unknown package raises
 * RepositoryNoSuchArtifactException. Content is repacked into a new ZIP in a temporary stream.
 * Metadata comes from the metadata store, which falls back to a full package analysis when nothing
 * is cached for the object's ETag. A matching ETag yields null, and other failures are wrapped by
 * RepositoryException.Wrap.
 */
using System;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Repository.Versioning;
using Deployment.Storage;

namespace Deployment.Repository.Package.Source;

internal class LocalPackageRepositoryDownloader : LocalPackageRepositoryCommon
{
    /// <summary>
    /// Used only to run version enumeration when the id table has no storage key for a requested
    /// package.
    /// </summary>
    private readonly LocalPackageRepository _repository;

    public LocalPackageRepositoryDownloader(LocalPackageRepository repository, IStorage storage, LocalPackageRepositoryIdTable idTable, LocalPackageRepositoryMetadataStore metadataStore, IFileSystem fileSystem)
        : base(storage, idTable, metadataStore, fileSystem)
    {
        _repository = repository;
    }

    public Task<RepositoryContentDownload> GetContentAsync(PackageKey key, SemanticVersion version, string etag, AsyncContext ctx)
    {
        var packageId = new PackageId(key, version);
        return DoGetContentAsync(packageId, etag, ctx);
    }

    private async Task<RepositoryContentDownload> DoGetContentAsync(PackageId packageId, string? etag, AsyncContext ctx)
    {
        // Resolved outside the try, so a missing package surfaces as the exception thrown there.
        string storageKey = await GetStorageKeyOrThrowAsync(packageId);

        try
        {
            // Passing the caller's ETag lets storage skip the body when the object has not
            // changed.
            using(var soc = await _storage.GetObjectContentAsync(storageKey, etag, ctx.CancellationToken))
            {
                // A null stream is how storage reports an unchanged object. The caller gets null
                // instead of a download.
                if(soc.Stream == null)
                {
                    return null; // 304 NOT MODIFIED due to equal ETag values
                }

                // Progress is coarse: 0 of 1 before copying and 1 of 1 after, not real byte
                // counts.
                ctx.Progress.Report(new RepositoryProgressInfo(0, 1, RepositoryProgressUnit.Bytes));

                // The temporary stream outlives the using blocks. The archive is opened with
                // leaveOpen, so disposing it writes the ZIP directory but keeps the stream usable
                // for CreateFromStreamAsync.
                var stream = new TemporaryStream(_fileSystem);

                // Stream contains a single file without directory structure which should be an awkward 
                // ZIP package. We handle this by creating a ZIP by appending a new zip entry where the
                // name of the entry is constructed by the storage key of the single file and the
                // contents of the file are copied to the ZIP:
                using(var zipArchive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // Only the file-name part that SplitStorageKey extracts becomes the entry
                    // name; the other parts are discarded.
                    StorageUtils.SplitStorageKey(storageKey, out _, out string fileName, out _, out _);
                    var zipEntry = zipArchive.CreateEntry(fileName);

                    using(var entryStream = zipEntry.Open())
                    {
                        // The whole object is copied into the single entry with no cancellation
                        // token.
                        await soc.Stream.CopyToAsync(entryStream);
                    }
                }

                ctx.Progress.Report(new RepositoryProgressInfo(1, 1, RepositoryProgressUnit.Bytes));

                // Runs after the archive is disposed, so the ZIP is complete. The object's ETag is
                // returned for the next conditional request.
                return await RepositoryContentDownload.CreateFromStreamAsync(stream, soc.Metadata.ETag, _fileSystem, ctx);
            }
        }
        catch(Exception ex)
        {
            // Every failure, cancellation included, leaves this method wrapped as a repository
            // exception.
            throw RepositoryException.Wrap(ex);
        }
    }

    public Task<RepositoryMetadataDownload> GetMetadataAsync(PackageKey key, SemanticVersion version, string etag, AsyncContext ctx)
    {
        var packageId = new PackageId(key, version);
        return DoGetMetadataAsync(packageId, etag, ctx);
    }

    private async Task<RepositoryMetadataDownload> DoGetMetadataAsync(PackageId packageId, string? etag, AsyncContext ctx)
    {
        string storageKey = await GetStorageKeyOrThrowAsync(packageId);

        try
        {
            // Only object metadata is fetched here, so the package body is not downloaded just to
            // compare ETags.
            var objMetadata = await _storage.GetObjectMetadataAsync(storageKey, ctx.CancellationToken);

            // A null ETag never matches, so metadata is always returned when the caller has none.
            if(etag != null && objMetadata.ETag == etag)
            {
                return null; // 304 NOT MODIFIED due to equal ETag values
            }

            ctx.Progress.Report(new RepositoryProgressInfo(0, 1, RepositoryProgressUnit.Bytes));

            // The cache entry is keyed by storage key and the object's current ETag. On a miss,
            // AnalyzeFullPackageAsync runs and the read is retried once.
            var stream = await _metadataStore.GetMetadataAsync(storageKey, objMetadata.ETag, () => AnalyzeFullPackageAsync(storageKey, ctx.CancellationToken), ctx.CancellationToken);

            // Null means the cache still had no entry after the analysis.
            if(stream == null)
            {
                throw new RepositoryNoSuchArtifactException("Could not extract meta information from the specified package.");
            }

            ctx.Progress.Report(new RepositoryProgressInfo(1, 1, RepositoryProgressUnit.Bytes));

            return await RepositoryMetadataDownload.CreateFromStreamAsync(stream, objMetadata.ETag, _fileSystem, ctx);
        }
        catch(Exception ex)
        {
            throw RepositoryException.Wrap(ex);
        }
    }
    
    private async Task<string?> GetStorageKeyOrThrowAsync(PackageId packageId)
    {
        // On a miss, the enumeration is awaited only so that it completes. SwitchIfEmpty supplies
        // a null element because ToTask faults on an empty sequence.
        var storageKey = await _idTable.GetStorageKeyAsync(packageId, () => _repository.EnumerateVersions(packageId.Key).SwitchIfEmpty(() => Observable.Return<PackageId>(null)).ToTask());

        if(storageKey == null)
        {
            throw new RepositoryNoSuchArtifactException("The specified package does not exist.");
        }

        return storageKey;
    }
}
