/*
 * Adds the name of the storage to use, which LocalRepositoryBase resolves against the Storages
 * map.
 */
namespace Deployment.Repository.Source
{
    public class LocalRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        public string? Storage { get; set; }
    }
}
