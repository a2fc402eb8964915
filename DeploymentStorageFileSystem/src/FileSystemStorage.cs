/*
 * Storage keys are validated and mapped to file paths under an absolute root. Metadata hashes the
 * whole file, so every metadata or content request reads the entire file, and content whose ETag
 * matches comes back without a stream. Copies within this storage are plain file copies, while
 * copies to another storage stream the content through that storage's create call. Deleting a
 * missing object does nothing, and no direct download is offered.
 */
using System.IO.Abstractions;
using System.Reactive.Linq;
using System.Security.Cryptography;

namespace Deployment.Storage.FileSystem;

/// <summary>
/// Stores each object as a file below a root directory; the key's '/' separates directories and
/// the ETag is the SHA-256 of the content.
/// </summary>
public sealed class FileSystemStorage : StorageBase
{
    private readonly IFileSystem _fileSystem;
    private readonly string _rootDirectory;

    public FileSystemStorage(FileSystemStorageConfiguration configuration)
    {
        if (configuration is null) throw new ArgumentNullException(nameof(configuration));
        _fileSystem = configuration.FileSystem ?? throw new ArgumentException($"{nameof(configuration.FileSystem)} must be specified.", nameof(configuration));
        // GetFullPath makes a relative configured root absolute against the current directory at
        // construction time.
        _rootDirectory = _fileSystem.Path.GetFullPath(configuration.RootDirectory ?? throw new ArgumentException($"{nameof(configuration.RootDirectory)} must be specified.", nameof(configuration)));
    }

    public override bool IsReadOnly => false;

    public override bool SupportsDirectDownloads => false;

    protected override Task DoInitializeAsync(CancellationToken cancellationToken)
    {
        // The root is never created here; a missing root makes initialization fail.
        if (!_fileSystem.Directory.Exists(_rootDirectory)) throw new DirectoryNotFoundException($"Root directory '{_rootDirectory}' does not exist.");
        return Task.CompletedTask;
    }

    protected override Task DoDisposeAsync() => Task.CompletedTask;

    private string GetPath(string key, string paramName)
    {
        StorageUtils.ValidateKey(key, true, paramName);
        // For example, root /data and key a/b.txt give /data/a/b.txt, with '/' replaced by the
        // platform's separator.
        return _fileSystem.Path.Combine(_rootDirectory, key.Replace('/', _fileSystem.Path.DirectorySeparatorChar));
    }

    private string GetExistingFilePath(string key, string paramName)
    {
        var path = GetPath(key, paramName);
        // A key that names a directory counts as an invalid key rather than a missing object, so
        // callers can tell the two cases apart.
        if (_fileSystem.Directory.Exists(path)) throw new StorageInvalidKeyException(paramName, "Key refers to a directory.");
        if (!_fileSystem.File.Exists(path)) throw new StorageNoSuchKeyException(paramName, "Object does not exist.");
        return path;
    }

    /// <summary>
    /// Defer repeats the directory walk for each subscriber. Keys come back with '/' separators and
    /// are filtered by an ordinal prefix match, and a null prefix lists every file.
    /// </summary>
    protected override IObservable<string> DoEnumerateObjects(string? prefix)
        => Observable.Defer(() => _fileSystem.Directory.EnumerateFiles(_rootDirectory, "*", SearchOption.AllDirectories)
            .Select(path => _fileSystem.Path.GetRelativePath(_rootDirectory, path).Replace(_fileSystem.Path.DirectorySeparatorChar, '/'))
            .Where(key => prefix == null || key.StartsWith(prefix, StringComparison.Ordinal))
            // Off the caller's thread: callers that block inside their own callbacks (the proxy
            // updater's Finally) would otherwise wait on their own trampoline.
            .ToObservable(System.Reactive.Concurrency.TaskPoolScheduler.Default));

    /// <summary>
    /// Only File.Exists is checked, so a directory at the key's path counts as not existing.
    /// </summary>
    protected override Task<bool> DoesExistObjectAsync(string key, CancellationToken cancellationToken)
        => Task.FromResult(_fileSystem.File.Exists(GetPath(key, nameof(key))));

    protected override async Task<StorageObjectMetadata> DoGetObjectMetadataAsync(string key, CancellationToken cancellationToken)
    {
        var path = GetExistingFilePath(key, nameof(key));
        var fileInfo = _fileSystem.FileInfo.New(path);
        using var stream = _fileSystem.File.OpenRead(path);
        // The ETag is the lowercase hex of the SHA-256 of the full content, always 64 characters,
        // even for an empty file.
        var eTag = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
        return new StorageObjectMetadata(fileInfo.Length, fileInfo.LastWriteTimeUtc, eTag);
    }

    protected override async Task<StorageObjectContent> DoGetObjectContentAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken)
    {
        var metadata = await DoGetObjectMetadataAsync(key, cancellationToken);
        // A matching ETag returns the metadata with no stream, so the caller keeps its copy.
        if (metadata.ETag == ifETagMismatch) return new StorageObjectContent(metadata, null!);
        // The file is opened a second time after hashing, and the stream goes to the caller inside
        // the content object.
        return new StorageObjectContent(metadata, _fileSystem.File.OpenRead(GetPath(key, nameof(key))));
    }

    protected override async Task DoCreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));
        var path = GetPath(key, nameof(key));
        // Missing parent directories are created. File.Create truncates an existing file, so
        // creating an existing key overwrites it.
        _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(path)!);
        using var file = _fileSystem.File.Create(path);
        await stream.CopyToAsync(file, cancellationToken);
    }

    protected override async Task DoCopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken)
    {
        if (destinationStorage is null) throw new ArgumentNullException(nameof(destinationStorage));
        // Reference equality selects the fast path: within the same instance, a direct file copy
        // overwrites any existing destination.
        if (destinationStorage == this)
        {
            var sourcePath = GetExistingFilePath(sourceKey, nameof(sourceKey));
            var destinationPath = GetPath(destinationKey, nameof(destinationKey));
            _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(destinationPath)!);
            _fileSystem.File.Copy(sourcePath, destinationPath, true);
            return;
        }
        // A null ETag never equals the hex ETag, so the content here always carries a stream.
        using var content = await DoGetObjectContentAsync(sourceKey, null, cancellationToken);
        await destinationStorage.CreateObjectAsync(destinationKey, content.Stream!, cancellationToken);
    }

    protected override Task DoDeleteObjectAsync(string key, CancellationToken cancellationToken)
    {
        var path = GetPath(key, nameof(key));
        if (_fileSystem.Directory.Exists(path)) throw new StorageInvalidKeyException(nameof(key), "Key refers to a directory.");
        // Deleting a key that has no file succeeds silently, and directories left empty are not
        // removed.
        if (_fileSystem.File.Exists(path)) _fileSystem.File.Delete(path);
        return Task.CompletedTask;
    }

    protected override async Task DoDeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken)
    {
        // Keys are deleted one by one in order, and the first failure, such as a key naming a
        // directory, stops the rest.
        foreach (var key in keys ?? throw new ArgumentNullException(nameof(keys))) await DoDeleteObjectAsync(key, cancellationToken);
    }

    protected override Task<Uri?> DoGetDirectDownloadUriAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken)
        => Task.FromResult<Uri?>(null);
}
