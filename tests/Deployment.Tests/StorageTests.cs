/*
 * Runs one shared scenario against the in-memory and file-system storages and a separate read-only
 * scenario against the zip-archive storage, each built from configuration through StorageBuilder.
 * The shared scenario writes, reads, checks size and ETag handling, lists by prefix, copies,
 * batch-deletes and expects a missing key to throw, then disposes. The zip test builds a small
 * archive on disk and checks that folder entries are neither listed nor readable as objects and
 * that writes are refused.
 */
using System.IO.Abstractions;
using System.IO.Compression;
using System.Text;
using Deployment.Storage;
using Deployment.Storage.FileSystem;
using Deployment.Storage.InMemory;
using Deployment.Storage.ZipArchive;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Deployment.Tests;

public class StorageTests
{
    /// <summary>
    /// Prefixes every setting key with "storage:", so ("kind", "InMemory") becomes storage:kind
    /// inside the section the builder reads.
    /// </summary>
    private static StorageBuilder Builder(params (string Key, string Value)[] settings) => new StorageBuilder(
        new ConfigurationBuilder().AddInMemoryCollection(settings.ToDictionary(s => "storage:" + s.Key, s => (string?)s.Value)).Build().GetSection("storage"),
        new FileSystem(), new Dictionary<string, IStorage>());

    private static async Task<string> ReadAsync(IStorage storage, string key)
    {
        using var content = await storage.GetObjectContentAsync(key);
        // The null-forgiving operator is used because the stream is only null when an ETag
        // matches, which never happens here.
        return await new StreamReader(content.Stream!).ReadToEndAsync();
    }

    private static async Task StoreReadEnumerateCopyDeleteAsync(IStorage storage)
    {
        await storage.CreateObjectAsync("a/one.txt", new MemoryStream(Encoding.UTF8.GetBytes("one")));
        await storage.CreateObjectAsync("b.txt", new MemoryStream(Encoding.UTF8.GetBytes("two")));
        Assert.Equal("one", await ReadAsync(storage, "a/one.txt"));

        var metadata = await storage.GetObjectMetadataAsync("a/one.txt");
        // "one" encodes to three UTF-8 bytes, so the reported size is 3.
        Assert.Equal(3, metadata.Size);
        // Passing the current ETag returns content with a null stream, meaning the object has not
        // changed.
        using (var unchanged = await storage.GetObjectContentAsync("a/one.txt", metadata.ETag)) { Assert.Null(unchanged.Stream); }
        // Different contents must get different ETags, otherwise the null-stream check could pass
        // for the wrong object.
        Assert.NotEqual(metadata.ETag, (await storage.GetObjectMetadataAsync("b.txt")).ETag);

        // The prefix "a/" finds a/one.txt but not b.txt.
        Assert.Equal(new[] { "a/one.txt" }, await storage.EnumerateObjectsAsync("a/"));
        await storage.CopyObjectAsync("a/one.txt", storage, "c/copy.txt");
        Assert.Equal("one", await ReadAsync(storage, "c/copy.txt"));

        await storage.DeleteObjectsAsync(new[] { "a/one.txt", "b.txt" });
        // After both originals are deleted, only the copy is left, and listing with no prefix
        // returns every key.
        Assert.Equal(new[] { "c/copy.txt" }, await storage.EnumerateObjectsAsync());
        await Assert.ThrowsAsync<StorageNoSuchKeyException>(() => storage.GetObjectMetadataAsync("b.txt"));
        await storage.DisposeAsync();
    }

    [Fact]
    public async Task InMemoryStorageStoresReadsEnumeratesCopiesAndDeletes()
        => await StoreReadEnumerateCopyDeleteAsync(await Builder(("kind", "InMemory")).UseInMemory().BuildAsync());

    [Fact]
    public async Task FileSystemStorageStoresReadsEnumeratesCopiesAndDeletesInFolder()
    {
        // A new temporary directory is used as the storage root and removed with all its contents
        // in the finally block.
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            await StoreReadEnumerateCopyDeleteAsync(await Builder(("kind", "FileSystem"), ("rootDirectory", root)).UseFileSystem().BuildAsync());
            // Keys containing "/" become subfolders on disk, so c/copy.txt is stored as the file
            // c/copy.txt under the root.
            Assert.True(File.Exists(Path.Combine(root, "c", "copy.txt")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task ZipArchiveStorageReadsAndEnumeratesEntriesAndRefusesWrites()
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("docs/readme.txt").Open())) writer.Write("hello");
                // An entry whose name ends in "/" is a folder entry, which the storage must not
                // report as an object.
                zip.CreateEntry("docs/");
                zip.CreateEntry("other.bin");
            }
            var storage = await Builder(("kind", "ZipArchive"), ("path", path)).UseZipArchive().BuildAsync();
            Assert.True(storage.IsInitialized);
            // Listing "docs/" returns the file but not the folder entry docs/.
            Assert.Equal(new[] { "docs/readme.txt" }, await storage.EnumerateObjectsAsync("docs/"));
            // A full listing gives readme.txt and other.bin, two objects, since the folder entry
            // is skipped.
            Assert.Equal(2, (await storage.EnumerateObjectsAsync()).Count());
            Assert.Equal("hello", await ReadAsync(storage, "docs/readme.txt"));
            // "hello" is five bytes, so the metadata size comes from the entry's length.
            Assert.Equal(5, (await storage.GetObjectMetadataAsync("docs/readme.txt")).Size);
            // "docs", without its slash, names no file entry, and asking for it is rejected as an
            // invalid key rather than a missing one.
            await Assert.ThrowsAsync<StorageInvalidKeyException>(() => storage.GetObjectMetadataAsync("docs"));
            // The archive is opened read-only, so creating an object throws NotSupportedException.
            await Assert.ThrowsAsync<NotSupportedException>(() => storage.CreateObjectAsync("new.txt", new MemoryStream()));
            await storage.DisposeAsync();
        }
        finally { File.Delete(path); }
    }
}
