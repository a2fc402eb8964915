using System.IO.Abstractions;

namespace Deployment.Storage.InMemory;

/// <summary>
/// Fluent interface builder extensions for <see cref="StorageBuilder"/>.
/// </summary>
public static class StorageBuilderExtensions
{
	/// <summary>
	/// Includes support for in-memory storage in the builder.
	/// </summary>
	public static StorageBuilder UseInMemory(this StorageBuilder storageBuilder)
		=> storageBuilder.Use< InMemoryStorageConfiguration>("InMemory", (config, _) => new InMemoryStorage(config));
}
