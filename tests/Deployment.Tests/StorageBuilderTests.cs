/*
 * Verifies that StorageBuilder chooses a registered storage factory by the section's kind value,
 * binds the section to that factory's configuration type and initializes the storage before
 * returning it. The factory is registered as "recording" while the section says "Recording", and
 * the build still succeeds. A second builder whose kind matches no registration must fail with
 * ConfigurationErrorsException.
 */
using System.Configuration;
using System.IO.Abstractions;
using Deployment.Storage;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Deployment.Tests;

public class StorageBuilderTests
{
    /// <summary>
    /// Adds Name so the test can see that storage:name was bound onto the configuration object.
    /// </summary>
    private sealed class NamedConfiguration : StorageConfigurationBase
    {
        public string? Name { get; set; }
    }

    /// <summary>
    /// Keeps the configuration it was built with, so the test can inspect what the builder bound.
    /// Object operations throw or return empty results, while initialize and dispose finish at
    /// once.
    /// </summary>
    private sealed class RecordingStorage(NamedConfiguration configuration) : StorageBase
    {
        public NamedConfiguration Configuration { get; } = configuration;
        public override bool IsReadOnly => true;
        public override bool SupportsDirectDownloads => false;
        protected override Task DoCopyObjectAsync(string sourceKey, IStorage destinationStorage, string destinationKey, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override Task DoCreateObjectAsync(string key, Stream stream, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override Task DoDeleteObjectAsync(string key, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override Task DoDeleteObjectsAsync(IEnumerable<string> keys, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override Task DoDisposeAsync() => Task.CompletedTask;
        protected override IObservable<string> DoEnumerateObjects(string prefix) => throw new NotSupportedException();
        protected override Task<bool> DoesExistObjectAsync(string key, CancellationToken cancellationToken) => Task.FromResult(false);
        protected override Task<Uri?> DoGetDirectDownloadUriAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken) => Task.FromResult<Uri?>(null);
        protected override Task<StorageObjectContent> DoGetObjectContentAsync(string key, string? ifETagMismatch, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override Task<StorageObjectMetadata> DoGetObjectMetadataAsync(string key, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override Task DoInitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Puts kind and name under the storage prefix and returns that section, which is what
    /// StorageBuilder reads.
    /// </summary>
    private static IConfiguration Section(string kind) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["storage:kind"] = kind, ["storage:name"] = "main" })
        .Build().GetSection("storage");

    [Fact]
    public async Task BuildsRegisteredKindWithBoundSettingsAndRefusesUnknownKind()
    {
        var storages = new Dictionary<string, IStorage>();
        var builder = new StorageBuilder(Section("Recording"), new FileSystem(), storages)
            .Use<NamedConfiguration>("recording", (configuration, _) => new RecordingStorage(configuration));

        // The built storage must be the factory's type and already initialized, so BuildAsync runs
        // initialization itself.
        var storage = Assert.IsType<RecordingStorage>(await builder.BuildAsync());
        Assert.True(storage.IsInitialized);
        Assert.Equal("main", storage.Configuration.Name);
        // Besides the bound Name, the configuration handed to the factory must have a non-null
        // Storages value after building.
        Assert.NotNull(storage.Configuration.Storages);

        var unknown = new StorageBuilder(Section("unknown"), new FileSystem(), storages)
            .Use<NamedConfiguration>("recording", (configuration, _) => new RecordingStorage(configuration));
        // The unknown kind is only reported when BuildAsync runs, not when the builder is created
        // or Use is called.
        await Assert.ThrowsAsync<ConfigurationErrorsException>(() => unknown.BuildAsync());
    }
}
