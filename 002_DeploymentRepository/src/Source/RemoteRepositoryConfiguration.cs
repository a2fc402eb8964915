/*
 * Configuration for remote repositories: BaseAddress must parse as an absolute URI, and RemoteName
 * becomes a segment of every request path.
 */
namespace Deployment.Repository.Source
{
    public class RemoteRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        public string? BaseAddress { get; set; }

        public string? RemoteName { get; set; }
    }
}
