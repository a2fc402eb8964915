namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Provides a configuration for the cached-key and version repository.
    /// </summary>
    /// <typeparam name="TKey">The type of the item key.</typeparam>
    /// <typeparam name="TVersion">The type of the item version.</typeparam>
    public class CachedKeysAndVersionsRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        /// <summary>
        /// Gets or sets the name of the source repository.
        /// </summary>
        /// <value>The name of the source repository.</value>
        public string? SourceRepository { get; set; }

        /// <summary>
        /// Gets or sets the name of the proxy storage.
        /// </summary>
        /// <value>The name of the proxy storage.</value>
        public string? ProxyStorage { get; set; }

        /// <summary>
        /// Gets or sets the check interval in minutes.
        /// </summary>
        /// <value>The check internal in minutes.</value>
        public int CheckIntervalInMinutes { get; set; }
    }
}
