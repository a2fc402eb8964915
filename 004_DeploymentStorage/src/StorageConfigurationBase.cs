namespace Deployment.Storage;

/// <summary>
/// Base configuration.
/// </summary>
public abstract class StorageConfigurationBase
{
    /// <summary>
    /// Filled in by StorageBuilder before the storage constructor runs; stays null when the
    /// configuration is created elsewhere.
    /// </summary>
    public IReadOnlyDictionary<string, IStorage>? Storages { get; internal set; }
}
