namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Repository configuration type for <see cref="RedirectedRepository"/>.
    /// </summary>
    public class RedirectedRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        /// <summary>
        /// Source repository.
        /// </summary>
        public string SourceRepository { get; set; }

        /// <summary>
        /// Redirections to apply.
        /// </summary>
        /// <remarks>each redirection is applied to the specified key/version; the first match is chosen.</remarks>
        public RedirectionSpec[] Redirections { get; set; }
    }
}
