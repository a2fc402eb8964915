/*
 * Exercises the S3 storage end to end: creating a bucket, reading, writing, listing, copying,
 * presigned URLs and deleting on dispose. It also checks that one storage instance sees another's
 * writes through the bucket's notification queue. Each test instance gets its own bucket name.
 * BuildAsync creates the queue before the StorageBuilder opens the storage, because the storage is
 * configured with that queue.
 */
using System.IO.Abstractions;
using System.Text;
using Amazon.S3;
using Amazon.SQS;
using Deployment.Storage;
using Deployment.Storage.S3;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Deployment.Tests;

// Runs against moto_server (S3 and SQS) at ELREVIA_S3_SERVICE_URL; .ci/run starts it.
public class S3StorageTests
{
    private static readonly string ServiceUrl = Environment.GetEnvironmentVariable("ELREVIA_S3_SERVICE_URL") ?? "http://127.0.0.1:5000";
    private const string Region = "us-east-1";
    /// <summary>
    /// Path-style addressing puts the bucket in the URL path, which a local endpoint given as an IP
    /// address needs in place of a bucket host name.
    /// </summary>
    private readonly AmazonS3Client _s3 = new("test", "test", new AmazonS3Config { ServiceURL = ServiceUrl, AuthenticationRegion = Region, ForcePathStyle = true });
    private readonly AmazonSQSClient _sqs = new("test", "test", new AmazonSQSConfig { ServiceURL = ServiceUrl, AuthenticationRegion = Region });
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh bucket. The "N"
    /// format gives 32 hex digits without hyphens, which keeps the name at 40 lowercase characters,
    /// all valid for S3.
    /// </summary>
    private readonly string _bucket = "elrevia-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// settings override the defaults key by key. Every key is prefixed with "storage:" and then
    /// that section is taken, so the builder sees kind, bucket and queue at its top level. The
    /// dictionary of named storages is empty.
    /// </summary>
    private async Task<IStorage> BuildAsync(string? queue = null, params (string Key, string Value)[] settings)
    {
        queue ??= S3Helper.CreateQueueNameFromBucket(_bucket);
        await _sqs.CreateQueueAsync(queue);
        var values = new Dictionary<string, string?> { ["kind"] = "S3", ["serviceUrl"] = ServiceUrl, ["region"] = Region, ["accessKey"] = "test", ["secretKey"] = "test", ["bucket"] = _bucket, ["queue"] = queue };
        foreach (var (key, value) in settings) values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values.ToDictionary(v => "storage:" + v.Key, v => v.Value)).Build().GetSection("storage");
        return await new StorageBuilder(configuration, new FileSystem(), new Dictionary<string, IStorage>()).UseS3().BuildAsync();
    }

    private async Task<bool> BucketExistsAsync() => (await _s3.ListBucketsAsync()).Buckets.Any(b => b.BucketName == _bucket);

    [Fact]
    public async Task CreatesBucketWhenConfiguredTo()
    {
        // The bucket must not exist yet, so that its creation comes from createIfNotExisting.
        Assert.False(await BucketExistsAsync());
        var storage = await BuildAsync(settings: ("createIfNotExisting", "true"));
        Assert.True(await BucketExistsAsync());
        Assert.Empty(await storage.EnumerateObjectsAsync());
        await storage.DisposeAsync();
    }

    [Fact]
    public async Task StoresReadsEnumeratesCopiesAndDeletesObjects()
    {
        var storage = await BuildAsync(settings: ("createIfNotExisting", "true"));
        await storage.CreateObjectAsync("a/one.txt", new MemoryStream(Encoding.UTF8.GetBytes("one")));
        await storage.CreateObjectAsync("b.txt", new MemoryStream(Encoding.UTF8.GetBytes("two")));
        using (var content = await storage.GetObjectContentAsync("a/one.txt")) Assert.Equal("one", await new StreamReader(content.Stream!).ReadToEndAsync());
        var metadata = await storage.GetObjectMetadataAsync("a/one.txt");
        Assert.Equal(3, metadata.Size);
        // When the current ETag is given, the object counts as unchanged and no stream is
        // returned.
        using (var unchanged = await storage.GetObjectContentAsync("a/one.txt", metadata.ETag)) Assert.Null(unchanged.Stream);
        Assert.Equal(new[] { "a/one.txt" }, await storage.EnumerateObjectsAsync("a/"));
        await storage.CopyObjectAsync("a/one.txt", storage, "c/copy.txt");
        // "b.txt" is already an object, so no key may treat it as a directory.
        await Assert.ThrowsAsync<StorageInvalidKeyException>(() => storage.CreateObjectAsync("b.txt/x", new MemoryStream()));
        // "a" holds "a/one.txt", so it is a directory; "b" only shares its first letter with "b.txt"
        await Assert.ThrowsAsync<StorageInvalidKeyException>(() => storage.CreateObjectAsync("a", new MemoryStream()));
        await storage.CreateObjectAsync("b", new MemoryStream(Encoding.UTF8.GetBytes("bee")));
        await storage.DeleteObjectAsync("b");

        await storage.DeleteObjectAsync("b.txt");
        await storage.DeleteObjectsAsync(new[] { "a/one.txt" });
        // The copy outlives the deletion of its source.
        Assert.Equal(new[] { "c/copy.txt" }, await storage.EnumerateObjectsAsync());
        await Assert.ThrowsAsync<StorageNoSuchKeyException>(() => storage.GetObjectContentAsync("b.txt"));
        // A missing key still throws even with an ETag, instead of reporting it as unchanged.
        await Assert.ThrowsAsync<StorageNoSuchKeyException>(() => storage.GetObjectContentAsync("b.txt", metadata.ETag));
        await storage.DisposeAsync();
    }

    [Fact]
    public async Task GivesPresignedDirectDownloadAddress()
    {
        var storage = await BuildAsync(settings: ("createIfNotExisting", "true"));
        await storage.CreateObjectAsync("dir/file.txt", new MemoryStream(Encoding.UTF8.GetBytes("direct")));
        var uri = await storage.GetDirectDownloadUriAsync("dir/file.txt");
        // The address is presigned: a plain HttpClient without credentials can download the object
        // with it.
        Assert.Contains("Signature", uri!.Query);
        using var http = new HttpClient();
        Assert.Equal("direct", await http.GetStringAsync(uri));
        // An ETag that still matches yields no address.
        Assert.Null(await storage.GetDirectDownloadUriAsync("dir/file.txt", (await storage.GetObjectMetadataAsync("dir/file.txt")).ETag));
        await storage.DisposeAsync();
    }

    [Fact]
    public async Task SeesChangeOfSecondStorageThroughQueue()
    {
        // The bucket is made directly, and its create and remove events go to the queue named
        // after it. The purge clears whatever the setup left in the queue.
        await _s3.PutBucketAsync(_bucket);
        var queueUrl = (await _sqs.CreateQueueAsync(S3Helper.CreateQueueNameFromBucket(_bucket))).QueueUrl;
        var queueArn = (await _sqs.GetQueueAttributesAsync(queueUrl, ["QueueArn"])).QueueARN;
        await _s3.PutBucketNotificationAsync(new() { BucketName = _bucket, QueueConfigurations = [new() { Queue = queueArn, Events = [EventType.ObjectCreatedAll, EventType.ObjectRemovedAll] }] });
        await _sqs.PurgeQueueAsync(queueUrl);
        // Counts both waiting messages and received ones not yet deleted, so a message being
        // handled still counts.
        async Task<int> MessagesAsync() { var a = await _sqs.GetQueueAttributesAsync(queueUrl, ["All"]); return a.ApproximateNumberOfMessages + a.ApproximateNumberOfMessagesNotVisible; }

        var watching = await BuildAsync();
        // The writer gets its own queue, so it cannot take the bucket's notification meant for the
        // watcher.
        var writing = await BuildAsync(S3Helper.CreateQueueNameFromBucket(_bucket) + "-writer");
        Assert.Empty(await watching.EnumerateObjectsAsync());
        await writing.CreateObjectAsync("new.txt", new MemoryStream(Encoding.UTF8.GetBytes("x")));
        // Exactly one notification, for the created object.
        Assert.Equal(1, await MessagesAsync());

        // Polls every 500 ms for up to 60 seconds, until the watcher's listing shows the object.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!(await watching.EnumerateObjectsAsync()).Contains("new.txt") && DateTime.UtcNow < deadline) await Task.Delay(500);
        Assert.Equal(new[] { "new.txt" }, await watching.EnumerateObjectsAsync());
        // Zero messages left means the watcher consumed the notification and deleted it.
        Assert.Equal(0, await MessagesAsync());
        await watching.DisposeAsync();
        await writing.DisposeAsync();
    }

    [Fact]
    public async Task ReadsMetadataOfObjectWrittenElsewhereBeforeItsListIsRefreshed()
    {
        var storage = await BuildAsync(settings: ("createIfNotExisting", "true"));
        Assert.Empty(await storage.EnumerateObjectsAsync());
        // Written with the S3 client, so the storage's own list does not know the object.
        await _s3.PutObjectAsync(new() { BucketName = _bucket, Key = "elsewhere.txt", ContentBody = "12345" });
        Assert.Equal(5, (await storage.GetObjectMetadataAsync("elsewhere.txt")).Size);
        await storage.DisposeAsync();
    }

    [Fact]
    public async Task DeletesObjectsAndBucketOnDispose()
    {
        // With deleteOnDispose the bucket still holds an object when disposed. S3 only deletes
        // empty buckets, so the object has to be removed before the bucket can go.
        var storage = await BuildAsync(settings: [("createIfNotExisting", "true"), ("deleteOnDispose", "true")]);
        await storage.CreateObjectAsync("a/b.txt", new MemoryStream(Encoding.UTF8.GetBytes("b")));
        await storage.DisposeAsync();
        Assert.False(await BucketExistsAsync());
    }
}
