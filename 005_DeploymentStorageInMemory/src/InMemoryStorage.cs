/*
 * Keeps storage objects in an in-memory mock file system rather than on disk: each storage
 * operation except direct-download URIs is forwarded to a FileSystemStorage built over a
 * MockFileSystem. The parameterless constructor builds that backing store, and the configuration
 * overload chains to it before checking its argument. Direct downloads are reported as
 * unsupported, and asking for their URI throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.IO.Abstractions.TestingHelpers;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Storage.FileSystem;

namespace Deployment.Storage.InMemory;

/// <summary>
/// Provides storage of objects kept in memory.
/// </summary>
public sealed class InMemoryStorage : StorageBase
{
	/// <summary>
	/// Backing store that performs all object operations; it is created once per instance and
	/// disposed through DoDisposeAsync.
	/// </summary>
	private readonly FileSystemStorage _fss;

	public InMemoryStorage()
	{
		// The host temp path is used only as a path string inside the mock, so nothing reaches the
		// real disk.
		var fileSystem = new MockFileSystem();
		// The mock file system starts empty, so the root directory must be added before
		// FileSystemStorage can use it.
		fileSystem.AddDirectory(Path.GetTempPath());

		var fssConfiguration = new FileSystemStorageConfiguration
		{
			FileSystem     = fileSystem,
			RootDirectory  = Path.GetTempPath()
		};

		_fss = new FileSystemStorage(fssConfiguration);
	}

	/// <inheritdoc />
	public InMemoryStorage(InMemoryStorageConfiguration configuration)
		: this()
	{
		// This runs after this() has already built the backing store, so a null configuration
		// throws only after that work.
		if (configuration is null) throw new ArgumentNullException(nameof(configuration));
	}

	/// <inheritdoc />
	public override bool IsReadOnly => false;

	/// <inheritdoc />
	public override bool SupportsDirectDownloads => false;

	/// <inheritdoc />
	protected override Task DoCopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken)
	{
		// A copy within this storage swaps the destination for the backing store, so the copy
		// stays inside the mock file system instead of going back through this wrapper.
		if (destinationStorage == this) destinationStorage = _fss;
		return _fss.CopyObjectAsync(sourceKey, destinationStorage, destinationKey, cancellationToken);
	}

	/// <inheritdoc />
	protected override Task DoInitializeAsync(CancellationToken cancellationToken) => _fss.InitializeAsync(cancellationToken);

	/// <inheritdoc />
	protected override async Task DoDisposeAsync() => await _fss.DisposeAsync();

	/// <inheritdoc />
	protected override Task DoCreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken)
		=> _fss.CreateObjectAsync(key, stream, cancellationToken);

	/// <inheritdoc />
	protected override Task DoDeleteObjectAsync(string key, CancellationToken cancellationToken) => _fss.DeleteObjectAsync(key, cancellationToken);

	/// <inheritdoc />
	protected override Task DoDeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken) => _fss.DeleteObjectsAsync(keys, cancellationToken);

	/// <inheritdoc />
	protected override IObservable<string> DoEnumerateObjects(string prefix) => _fss.EnumerateObjects(prefix);

	/// <inheritdoc />
	protected override Task<bool> DoesExistObjectAsync(string key, CancellationToken cancellationToken) => _fss.ExistsObjectAsync(key, cancellationToken);

	/// <inheritdoc />
	protected override Task<StorageObjectContent> DoGetObjectContentAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken) => _fss.GetObjectContentAsync(key, ifETagMismatch, cancellationToken);

	/// <inheritdoc />
	protected override Task<StorageObjectMetadata> DoGetObjectMetadataAsync(string key, CancellationToken cancellationToken) => _fss.GetObjectMetadataAsync(key, cancellationToken);

	/// <inheritdoc />
	protected override Task<Uri?> DoGetDirectDownloadUriAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken) => throw new NotSupportedException();
}
