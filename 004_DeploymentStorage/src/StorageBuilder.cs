using System.Collections.ObjectModel;
using System.Configuration;
using System.IO.Abstractions;
using Microsoft.Extensions.Configuration;

namespace Deployment.Storage;

/// <summary>
/// Builder for creating <see cref="IStorage"/> instances from <see cref="IConfiguration"/>.
/// </summary>
public class StorageBuilder
{
    private readonly Dictionary<string, Func<IStorage>> _constructors = new(StringComparer.OrdinalIgnoreCase);
    private readonly IConfiguration _configuration;
    private readonly IFileSystem _fileSystem;
    private readonly IDictionary<string, IStorage> _storages;

    public StorageBuilder(IConfiguration configuration, IFileSystem fileSystem, IDictionary<string, IStorage> storages)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _storages = storages ?? throw new ArgumentNullException(nameof(storages));
    }

    /// <summary>
    /// Registers a constructor for a storage kind.
    /// </summary>
    /// <typeparam name="TConfiguration">The type of the configuration object.</typeparam>
    /// <param name="kind">The storage kind to be registered.</param>
    /// <param name="constructor">Constructor for the storage instance.</param>
    public StorageBuilder Use<TConfiguration>(string kind, Func<TConfiguration, IFileSystem, IStorage> constructor)
    {
        if (kind is null) { throw new ArgumentNullException(nameof(kind)); }
        if (constructor is null) { throw new ArgumentNullException(nameof(constructor)); }
        // The configuration is bound lazily on each build, so registering a kind costs nothing and
        // a later registration for the same kind, compared case-insensitively, replaces the
        // earlier one.
        _constructors[kind] = () =>
        {
            var configuration = _configuration.Get<TConfiguration>()!;
            // Configurations derived from StorageConfigurationBase get a read-only view of the
            // shared storages dictionary, so later additions to it are still visible.
            if (configuration is StorageConfigurationBase storageConfiguration) { storageConfiguration.Storages = new ReadOnlyDictionary<string, IStorage>(_storages); }
            return constructor(configuration, _fileSystem);
        };
        return this;
    }

    /// <summary>
    /// Builds an <see cref="IStorage"/> instance from the specified configuration.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token to be used.</param>
    /// <returns>The storage instance created from the configuration.</returns>
    /// <exception cref="ConfigurationErrorsException">If the configuration is invalid.</exception>
    public async Task<IStorage> BuildAsync(CancellationToken cancellationToken = default)
    {
        // The "kind" value selects the registered constructor; a missing or unregistered kind
        // fails before anything is constructed.
        var kind = _configuration["kind"];
        if (kind is null) { throw new ConfigurationErrorsException("Storage kind is missing."); }
        _constructors.TryGetValue(kind, out var constructor);
        if (constructor is null) { throw new ConfigurationErrorsException($"Invalid storage kind: '{kind}'"); }
        try
        {
            var storage = constructor();
            await storage.InitializeAsync(cancellationToken);
            return storage;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // The outer message is kept but its exception is not passed on, only its inner
            // exception, which may be null.
            throw new ConfigurationErrorsException($"Invalid configuration for storage kind '{kind}': {exception.Message}", exception.InnerException);
        }
    }
}
