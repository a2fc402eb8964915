namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Redirection configuration type for <see cref="RedirectedRepository"/>.
    /// </summary>
    public class RedirectionSpec
    {
        /// <summary>
        /// Specified key.
        /// </summary>
        public string SourceKey { get; set; }

        /// <summary>
        /// Specified version; null means any.
        /// </summary>
        public string SourceVersion { get; set; }

        /// <summary>
        /// Lower bound (inclusive) of source version; null means unbound.
        /// </summary>
        public string SourceVersionFrom { get; set; }

        /// <summary>
        /// Upper bound (inclusive) of source version; null means unbound.
        /// </summary>
        public string SourceVersionTo { get; set; }

        /// <summary>
        /// The name of <see cref="IRepository{TKey,TVersion}"/> to redirect to; or null to use the source <see cref="IRepository{TKey,TVersion}"/>.
        /// </summary>
        public string TargetRepository { get; set; }

        /// <summary>
        /// The key to redirect to; or null to use the specified key.
        /// </summary>
        public string TargetKey { get; set; }

        /// <summary>
        /// The version to redirect to; or null to use the specified version.
        /// </summary>
        public string TargetVersion { get; set; }
    }
}
