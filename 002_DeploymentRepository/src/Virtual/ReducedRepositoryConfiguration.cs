namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Configuration type for <see cref="ReducedRepository"/>.
    /// </summary>
    public class ReducedRepositoryConfiguration<TKey, TVersion> : RepositoryConfigurationBase<TKey, TVersion>
    {
        /// <summary>
        /// The source repository.
        /// </summary>
        public string SourceRepository { get; set; }

        /// <summary>
        /// Reduction predicates.
        /// </summary>
        public ReductionPredicate[] Predicates { get; set; }

        /// <summary>
        /// true for positively matching predicates, or false for negative ones.
        /// </summary>
        public bool PositiveMatch { get; set; }
    }
}
