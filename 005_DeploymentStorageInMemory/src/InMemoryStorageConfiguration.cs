namespace Deployment.Storage.InMemory;

/// <summary>
/// Configuration for <see cref="InMemoryStorage"/>.
/// </summary>
public class InMemoryStorageConfiguration
{
}
