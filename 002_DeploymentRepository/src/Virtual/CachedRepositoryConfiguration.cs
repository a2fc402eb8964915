namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Provides a configuration for the cached repository.
    /// </summary>
    /// <typeparam name="TKey">The type of the item key.</typeparam>
    /// <typeparam name="TVersion">The type of the item version.</typeparam>
    public class CachedRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        /// <summary>
        /// Gets or sets the name of the source repository.
        /// </summary>
        /// <value>The name of the source repository.</value>
        public string? SourceRepository { get; set; }

        /// <summary>
        /// Gets or sets the name of the cache storage.
        /// </summary>
        /// <value>The name of the cache storage.</value>
        public string? CacheStorage { get; set; }
    }
}
