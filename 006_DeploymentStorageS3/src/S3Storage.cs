using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SQS;
using Amazon.SQS.Model;
using Deployment.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Storage.S3
{
	/// <summary>
	/// Represents storageing on the AWS S3 system.
	/// </summary>
	public sealed class S3Storage : StorageBase
	{
		/// <summary>
		/// Static, so one semaphore guards the cache assignment across every instance of this
		/// class, not just this one.
		/// </summary>
		private static readonly SemaphoreSlim _cacheSemaphoreSlim = new SemaphoreSlim(1, 1);

		private readonly AmazonS3Client _s3 = null!;
		private readonly AmazonSQSClient _sqs = null!;
		private readonly string _bucket = null!;
		private readonly Subject<bool> _enumerateObjectsSubject = new Subject<bool>();
		private readonly Subject<bool> _getObjectMetadataSubject = new Subject<bool>();
		private readonly IFileSystem _fileSystem = null!;
		private readonly bool _createIfNotExisting;
		private readonly bool _deleteOnDispose;
		private readonly string _sqsQueue = null!;
		private string? _sqsQueueUrl;
		private CacheItem[]? _cache;
		private bool _disposed;

		/// <summary>
		/// Initializes a new instance of the <see cref="S3Storage"/> class.
		/// </summary>
		/// <param name="configuration">Contains configuration values for storageing on S3.</param>
		/// <param name="fileSystem">File system to use.</param>
		public S3Storage(S3StorageConfiguration configuration, IFileSystem fileSystem)
		{
			if (configuration == null)
			{
				throw new ArgumentNullException(nameof(configuration));
			}

			RegionEndpoint regionEndpoint;

			if (configuration.Region != null)
			{
				regionEndpoint = RegionEndpoint.GetBySystemName(configuration.Region);
			}
			else
			{
				// Default to the already set region endpoint from enviroment or config, or EU Central 1
				regionEndpoint = FallbackRegionFactory.GetRegionEndpoint() ?? RegionEndpoint.EUCentral1;
			}

			var s3Config = CreateAWSConfig<AmazonS3Config>(regionEndpoint, configuration.ServiceUrl, useDualStack: configuration.ServiceUrl == null);
			var sqsConfig = CreateAWSConfig<AmazonSQSConfig>(regionEndpoint, configuration.ServiceUrl, useDualStack: false);
			// A service of its own address knows no bucket host names
			s3Config.ForcePathStyle = configuration.ServiceUrl != null;

			if (configuration.AccessKey == null && configuration.SecretKey == null)
			{
				// If no keys are specified, use the access permissions we have from IAM role or Credential files (~/.aws/credentials file) or Enviroment variables
				_s3 = new AmazonS3Client(s3Config);
				_sqs = new AmazonSQSClient(sqsConfig);
			}
			else
			{
				_s3 = new AmazonS3Client(configuration.AccessKey, configuration.SecretKey, s3Config);
				_sqs = new AmazonSQSClient(configuration.AccessKey, configuration.SecretKey, sqsConfig);
			}
			_bucket = configuration.Bucket ?? throw new ArgumentException("Bucket must be specified.", nameof(configuration));
			_sqsQueue = configuration.Queue ?? throw new ArgumentException("Queue must be specified.", nameof(configuration));
			_fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
			_createIfNotExisting = configuration.CreateIfNotExisting;
			_deleteOnDispose = configuration.DeleteOnDispose;
		}

		internal IObservable<bool> WhenEnumerateObjects => _enumerateObjectsSubject;
		internal IObservable<bool> WhenGetObjectMetadata => _getObjectMetadataSubject;

		///<inheritdoc />
		public override bool IsReadOnly => false;
		///<inheritdoc />
		public override bool SupportsDirectDownloads => true;

		///<inheritdoc />
		protected override async Task DoInitializeAsync(CancellationToken cancellationToken)
		{
			if (_createIfNotExisting)
			{
				await AssureBucketExistsAsync(cancellationToken);
			}

			LongPollMessages();
		}

		private static TConfig CreateAWSConfig<TConfig>(RegionEndpoint regionEndpoint, string? serviceUrl, bool useDualStack = true) where TConfig : ClientConfig, new()
		{
			TConfig config;

			if (useDualStack)
			{
				config = new TConfig()
				{
					RegionEndpoint = regionEndpoint,
					UseDualstackEndpoint = useDualStack,
				};
			} else
			{
				config = new TConfig()
				{
					RegionEndpoint = regionEndpoint,
				};
			}

			if (serviceUrl != null)
			{
				config.ServiceURL = serviceUrl;
				config.AuthenticationRegion = regionEndpoint.SystemName;
			}

			return config;
		}

		private void LongPollMessages()
		{
			// Fire-and-forget loop; it stops only once disposal sets _disposed, and any exception
			// just starts the next poll.
			_ = Task.Run(async () =>
			{
				while (!_disposed)
				{
					try
					{
						var cache = await LongPollMessagesSingleAsync();
						await SetCacheSafeAsync(cache);
					}
					catch
					{
						// Keep silent and try again, probably something wrong with networking
					}
				}
			});
		}

		private async Task<CacheItem[]?> LongPollMessagesSingleAsync()
		{
			if (_sqsQueueUrl == null)
			{
				try
				{
					GetQueueUrlRequest getQueueRequest = new GetQueueUrlRequest
					{
						QueueName = _sqsQueue
					};
					GetQueueUrlResponse result = await _sqs.GetQueueUrlAsync(getQueueRequest);
					_sqsQueueUrl = result.QueueUrl;
				}
				catch
				{
					// Without a queue URL no messages can be read, so the current cache is kept
					// and the lookup is retried on the next pass.
					return _cache;
				}
			}

			var receiveMessageRequest = new ReceiveMessageRequest
			{
				QueueUrl = _sqsQueueUrl,
				WaitTimeSeconds = 20 // A long poll request, waits for up to 20 seconds for message. If a message is returned with a change, it returns immediately
			};

			ReceiveMessageResponse receiveMessageResponse = await _sqs.ReceiveMessageAsync(receiveMessageRequest);

			if (receiveMessageResponse.Messages.Any())
			{
				// We have received one or more potential(!) changes in the bucket.

				// The messages received from SQS doesn't seem to contain the actual changes, it seems to be more like
				// just a trigger. Since changes (often several in rapid successions) may occur multiple times, we 
				// delay before updating cache. More changes will likely occur before we're done updating cache,
				// and then we don't need to process multiple changed in sequence.

				//(Note that since bucket may be enumerated from elsewhere while we're waiting,
				//  returned cache may partially be up to date. Outdated keys should be refreshed upon use.)
				await Task.Delay(TimeSpan.FromSeconds(15));

				// Delete the messages from the queue (even if we fail to update cache)
				try
				{
					foreach (var message in receiveMessageResponse.Messages)
					{
						await _sqs.DeleteMessageAsync(_sqsQueueUrl, message.ReceiptHandle);
					}
				}
				catch
				{
					// Ignore this. There is a risk that we get these messages again next time
				}
			}
			// Runs after every poll, with or without messages, so the cache is also refreshed at
			// least every 20 seconds plus rebuild time.
			return await TryRebuildCacheAsync();
		}

		private async Task<CacheItem[]?> GetCacheAsync(Subject<bool> fromCacheSubject, CancellationToken cancellationToken)
		{
			// Loops because a concurrent write may reset the cache to null between rebuilding and
			// reading it again.
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var cache = _cache;
				if (cache != null)
				{
					// Subjects report whether the result came from the cache (true) or needed a
					// rebuild (false).
					fromCacheSubject.OnNext(true);
					return cache;
				}
				fromCacheSubject.OnNext(false);
				cache = await TryRebuildCacheAsync();
				await SetCacheSafeAsync(cache);
				await Task.Yield();
			}
		}

		private async Task SetCacheSafeAsync(CacheItem[]? cache)
		{
			// This method exist to prevent a race condition where null is assigned due to expired cache just after rebuilding cache.
			// Semaphore is used to prevent that fresh cache is "destoryed" by a second/later dieing cache simultanously waiting to assign a null
			await _cacheSemaphoreSlim.WaitAsync();
			// Null here means the cache is stale and the next reader rebuilds it.
			_cache = cache;
			_cacheSemaphoreSlim.Release();
		}

		[ExcludeFromCodeCoverage] // This potentially dangerous call done at init, can't risk that mock allows this without explicitly confirming it outside of tests
		private async Task AssureBucketExistsAsync(CancellationToken cancellationToken)
		{
			try
			{
				var request = new PutBucketRequest { BucketName = _bucket };

				await _s3.PutBucketAsync(request, cancellationToken);

				// Bucket seem to exist but may not be available yet. Validate that we can create an object to bucket.
				async Task<bool> AssureBucketExistanceAsync()
				{
					try
					{
						// The probe object is created through the public path, so key validation
						// and cache reset run as for any upload.
						await CreateObjectAsync("TestFileToVerifyBucketExistence", Stream.Null, cancellationToken);
						await DeleteObjectAsync("TestFileToVerifyBucketExistence", cancellationToken);
						return true;
					}
					catch (AmazonS3Exception ex) when (ex.ErrorCode == "NoSuchBucket")
					{
						return false;
					}
				}

				// Retries once a second, with no upper limit, until the bucket accepts writes.
				while (!await AssureBucketExistanceAsync())
				{
					await Task.Delay(1000);
				}
			}
			catch (AmazonS3Exception ex) when (ex.ErrorCode == "BucketAlreadyOwnedByYou")
			{
				// Ignore
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new StorageException(message: ex.Message, innerException: ex);
			}
		}

		///<inheritdoc />
		protected override async Task DoDisposeAsync()
		{
			// Set first so the polling loop exits after its current iteration.
			_disposed = true;

			if (_deleteOnDispose)
			{
				try
				{
					// Disposal runs whether or not the bucket was created here, so every object
					// listed is deleted before the bucket.
					var keys = await this.EnumerateObjectsAsync();
					await DeleteObjectsAsync(keys);
					await _s3.DeleteBucketAsync(_bucket);
				}
				catch (AmazonS3Exception ex) when (ex.ErrorCode == "NoSuchBucket")
				{
					// Bucket does not (longer) exist
				}
				catch (Exception ex)
				{
					throw new StorageException(message: ex.Message, innerException: ex);
				}
			}
			_s3.Dispose();
			_sqs.Dispose();
			_enumerateObjectsSubject.OnCompleted();
			_getObjectMetadataSubject.OnCompleted();
		}

		///<inheritdoc />
		protected override IObservable<string> DoEnumerateObjects(string? prefix)
		{
			return Observable.Create<string>(o =>
			{
				var cts = new CancellationTokenSource();

				_ = Task.Run(async () =>
				{
					try
					{
						var cache = await GetCacheAsync(_enumerateObjectsSubject, cts.Token);
						// GetCacheAsync returns only a non-null cache or throws, so this holds
						// unless the loop is cancelled.
						Debug.Assert(cache != null, "Since trying to get cache from storage during caching, we should never get null");

						foreach (var ci in cache.Where(ci => prefix == null || ci.Key.StartsWith(prefix)))
						{
							o.OnNext(ci.Key);
						}
						o.OnCompleted();
					}
					catch (Exception ex)
					{
						o.OnError(ex);
					}

				}, cts.Token);

				return Disposable.Create(cts.Cancel);
			});
		}

		///<inheritdoc />
		protected override async Task<bool> DoesExistObjectAsync(string key, CancellationToken cancellationToken)
		{
			try
			{
				var res = await ExistsAsync(key, cancellationToken);
				return res == ExistsResult.IsFile;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch
			{
				return false;
			}
		}

		///<inheritdoc />
		protected override async Task<StorageObjectMetadata> DoGetObjectMetadataAsync(string key, CancellationToken cancellationToken)
		{
			StorageUtils.ValidateKey(key, false, nameof(key));

			// A cache miss does not prove absence, since the cache may lag behind the bucket.
			if ((await GetCacheAsync(_getObjectMetadataSubject, cancellationToken))?.FirstOrDefault(ci => ci.Key == key) is CacheItem ci)
			{
				return ci.Metadata; // Quickly return if known value from cache
			}

			//Fallback to check if cache is outdated
			var res = await ExistsAsync(key, cancellationToken);
			if (res == ExistsResult.IsDirectory)
			{
				throw new StorageInvalidKeyException(nameof(key), "Key refers to a directory.");
			} else if (res == ExistsResult.IsFile)
			{
				await SetCacheSafeAsync(null);
				return await DoGetObjectMetadataAsync(key, cancellationToken);
			} else
			{
				throw new StorageNoSuchKeyException(nameof(key), "Object does not exist.");
			}
		}

		/// <summary>
		/// Built from size and UTC modification time only, so content changes keeping the same size
		/// within one second yield the same ETag. Example: 512 bytes at 2020-01-02 03:04:05 UTC
		/// gives "FS-512 DT-20200102 030405".
		/// </summary>
		private string CreateStableS3ETag(long filesize, DateTime dateTime)
		{
			return $"FS-{filesize} DT-{dateTime.ToUniversalTime().ToString("yyyyMMdd HHmmss")}";
		}

		///<inheritdoc />
		protected override async Task<StorageObjectContent> DoGetObjectContentAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken)
		{
			StorageUtils.ValidateKey(key, false, nameof(key));

			try
			{
				if (ifETagMismatch != null)
				{
					var res = await _s3.GetObjectMetadataAsync(_bucket, key, cancellationToken);
					StorageObjectMetadata metadata = new StorageObjectMetadata(res.ContentLength, res.LastModified, CreateStableS3ETag(res.ContentLength, res.LastModified));
					// Matching ETag returns metadata with no stream so the caller can keep its copy.
					if (metadata.ETag == ifETagMismatch) {
						return new StorageObjectContent(metadata, null);
					}
				}

				var response = await _s3.GetObjectAsync(_bucket, key, cancellationToken);
				var responseMetadata = new StorageObjectMetadata(response.ContentLength, response.LastModified, CreateStableS3ETag(response.ContentLength, response.LastModified));
				// The caller owns the response stream and must dispose the returned content.
				return new StorageObjectContent(responseMetadata, response.ResponseStream);
			}
			// A missing key answers a metadata request with "NotFound", as it has no body.
			catch (AmazonS3Exception ex) when (ex.ErrorCode is "NoSuchKey" or "NotFound")
			{
				var res = await ExistsAsync(key, cancellationToken);
				if (res == ExistsResult.IsDirectory)
				{
					throw new StorageInvalidKeyException(nameof(key), "Key refers to a directory.", innerException: ex);
				} else
				{
					throw new StorageNoSuchKeyException(nameof(key), "Object does not exist.", innerException: ex);
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new StorageException(message: ex.Message, innerException: ex);
			}
		}

		///<inheritdoc />
		protected override async Task DoCopyObjectAsync(string sourceKey, IStorage? destinationStorage, string destinationKey, CancellationToken cancellationToken)
		{
			StorageUtils.ValidateKey(sourceKey, false, nameof(sourceKey));
			StorageUtils.ValidateKey(destinationKey, true, nameof(destinationKey));

			// Reference equality; another instance on the same bucket takes the
			// download-and-upload path.
			if (destinationStorage == this)
			{
				await DoCopyObjectInSameStorageAsync(sourceKey, destinationKey, cancellationToken);
			}
			else if (destinationStorage != null)
			{
				// Use download from source, upload to destination
				using (var content = await GetObjectContentAsync(sourceKey, null, cancellationToken))
				{
					await destinationStorage.CreateObjectAsync(destinationKey, content.Stream, cancellationToken);
				}
			}
			else
			{
				throw new ArgumentNullException(nameof(destinationStorage));
			}
		}

		private async Task DoCopyObjectInSameStorageAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken)
		{
			await ValidateKeyForObjectCreationAsync(destinationKey, nameof(destinationKey), cancellationToken);

			try
			{
				await _s3.CopyObjectAsync(_bucket, sourceKey, _bucket, destinationKey, cancellationToken);
				await SetCacheSafeAsync(null);
			}
			catch (AmazonS3Exception ex) when (ex.ErrorCode == "InvalidRequest" && sourceKey == destinationKey)
			{
				// If source = destination, ignore (metadata is not updated)
			}
			catch (AmazonS3Exception ex) when (ex.ErrorCode == "NoSuchKey")
			{
				var res = await ExistsAsync(sourceKey, cancellationToken);
				if (res == ExistsResult.IsDirectory)
				{
					throw new StorageInvalidKeyException(nameof(sourceKey), "Key refers to a directory.", innerException: ex);
				}
				else
				{
					throw new StorageNoSuchKeyException(nameof(sourceKey), "Object does not exist.", innerException: ex);
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new StorageException(message: ex.Message, innerException: ex);
			}
		}

		///<inheritdoc />
		protected override async Task DoDeleteObjectAsync(string key, CancellationToken cancellationToken)
		{
			StorageUtils.ValidateKey(key, false, nameof(key));

			var res = await ExistsAsync(key, cancellationToken);

			if (res == ExistsResult.IsDirectory)
			{
				throw new StorageInvalidKeyException(nameof(key), "Key refers to a directory.");
			}

			try
			{
				await _s3.DeleteObjectAsync(_bucket, key, cancellationToken);
				await SetCacheSafeAsync(null);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new StorageException(message: ex.Message, innerException: ex);
			}
		}

		///<inheritdoc />
		protected override async Task DoDeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken)
		{
			// Null or empty keys are dropped, and a null sequence deletes nothing but still clears
			// the cache.
			IEnumerable<string> remaining = keys?.Where(key => !String.IsNullOrEmpty(key)) ?? Enumerable.Empty<string>();
			while (remaining.Any())
			{
				cancellationToken.ThrowIfCancellationRequested();

				// S3 multi-object delete accepts at most 1000 keys per request. The lazy Skip
				// chain re-enumerates the source on each pass.
				IEnumerable<string> batch = remaining.Take(1000);
				remaining = remaining.Skip(1000);

				var request = new DeleteObjectsRequest()
				{
					BucketName = _bucket,
					Objects = batch.Select(key => new KeyVersion { Key = key }).ToList()
				};

				await _s3.DeleteObjectsAsync(request, cancellationToken);
			}
			await SetCacheSafeAsync(null);
		}

		///<inheritdoc />
		protected override Task DoCreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken)
		{
			StorageUtils.ValidateKey(key, true, nameof(key));

			return CreateObjectInternalAsync(key, stream, validateKeyForObjectCreation: true, cancellationToken);
		}

		private async Task CreateObjectInternalAsync(string key, Stream stream, bool validateKeyForObjectCreation, CancellationToken cancellationToken)
		{
			if (validateKeyForObjectCreation)
			{
				await ValidateKeyForObjectCreationAsync(key, nameof(key), cancellationToken);
			}

			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			bool disposeStream = false;
			// A seekable stream lets the SDK rewind and resend the body on retry; non-seekable
			// input is first buffered.
			if (!stream.CanSeek)
			{
				// We must have a seekable temporary stream in case we encounter errors
				var tempStream = new TemporaryStream(_fileSystem, 1024 * 1024, useSequentialRead: true);
				await stream.CopyToAsync(tempStream, 81920, cancellationToken);
				tempStream.Position = 0;
				stream = tempStream;
				disposeStream = true;
			}

			var request = new PutObjectRequest()
			{
				BucketName = _bucket,
				Key = key,
				InputStream = stream,
			};

			await _s3.PutObjectAsync(request, cancellationToken);

			// Only the temporary buffer is disposed; a caller's stream stays open. An exception
			// from the upload skips this disposal.
			if (disposeStream)
			{
				stream.Dispose();
			}

			 await SetCacheSafeAsync(null);
		}

		private async Task ValidateKeyForObjectCreationAsync(string key, string paramName, CancellationToken cancellationToken)
		{
			var res = await ExistsAsync(key, cancellationToken);
			if (res == ExistsResult.IsDirectory)
			{
				throw new StorageInvalidKeyException(paramName, "Key refers to a directory.");
			}

			var keyParts = key.Split('/');

			// For "a/b/c" this yields "a" and "a/b"; no parent path may already be an object.
			var paths = Enumerable.Range(1, keyParts.Length - 1)
					.Select(n => string.Join("/", keyParts.Take(n)));

			foreach (var path in paths)
			{
				cancellationToken.ThrowIfCancellationRequested();
				res = await ExistsAsync(path, cancellationToken);
				if (res == ExistsResult.IsFile)
				{
					throw new StorageInvalidKeyException(paramName, "Directory part refers to a file");
				}
			}
		}

		private enum ExistsResult
		{
			No,
			IsDirectory,
			IsFile,
		}


		private async Task<ExistsResult> ExistsAsync(string key, CancellationToken cancellationToken)
		{
			ListObjectsV2Request request = new ListObjectsV2Request()
			{
				BucketName = _bucket,
				MaxKeys = 1,
				Prefix = key
			};

			// Prefix match with one result: an equal key means a file, and a hit under "a/" makes
			// key "a" a directory. Any other longer hit is a sibling such as "a-b" or "ab", which
			// sorts before or after the keys under "a/", so only a second listing tells.
			var res = await _s3.ListObjectsV2Async(request, cancellationToken);
			var hit = res.S3Objects.FirstOrDefault();

			if (hit == default)
			{
				return ExistsResult.No;
			} else if (hit.Key.Length > key.Length)
			{
				if (hit.Key[key.Length] == '/')
				{
					return ExistsResult.IsDirectory;
				}
				request.Prefix = key + "/";
				res = await _s3.ListObjectsV2Async(request, cancellationToken);
				return res.S3Objects.Any() ? ExistsResult.IsDirectory : ExistsResult.No;
			}
			return ExistsResult.IsFile;
		}

		private class CacheItem
		{
			public string? Key { get; set; }
			public StorageObjectMetadata? Metadata { get; set; }
		}

		///<inheritdoc />
		protected override async Task<Uri?> DoGetDirectDownloadUriAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken)
		{
			StorageObjectMetadata? metadata = await GetObjectMetadataAsync(key, cancellationToken);

			// Metadata comes from the cache path, so unknown keys throw here before any link is
			// made.
			if(ifETagMismatch != null && metadata.ETag == ifETagMismatch)
			{
				return null;
			}

			GetPreSignedUrlRequest presignedUrlRequest = new GetPreSignedUrlRequest()
			{
				BucketName = _bucket,
				Key = key,
				Expires = DateTime.UtcNow.AddHours(1),
				// The SDK defaults to https; a configured service address keeps its own scheme
				Protocol = _s3.Config.ServiceURL?.StartsWith("http:", StringComparison.OrdinalIgnoreCase) == true ? Protocol.HTTP : Protocol.HTTPS,
			};

			return new Uri(_s3.GetPreSignedURL(presignedUrlRequest));
		}

		private async Task<CacheItem[]?> TryRebuildCacheAsync()
		{
			var newCache = new List<CacheItem>();
			string? continuationToken = null;

			do
			{
				try
				{
					ListObjectsV2Request request = new ListObjectsV2Request()
					{
						BucketName = _bucket,
						ContinuationToken = continuationToken
						// Max amount is default (1000)

					};

					var res = await _s3.ListObjectsV2Async(request);

					newCache.AddRange(res.S3Objects.Select(s3o => new CacheItem()
					{
						Key = s3o.Key,
						Metadata = new StorageObjectMetadata(s3o.Size, s3o.LastModified.ToUniversalTime(), CreateStableS3ETag(s3o.Size, s3o.LastModified))
					}));

					// Null token means the last page was read; up to 1000 keys come per page.
					continuationToken = res.NextContinuationToken;
				}
				catch (AmazonS3Exception ex)
				{
					throw new StorageException(null, ex.Message, ex);
				}
			} while (continuationToken != null);

			return newCache.ToArray();
		}
	}
}
