namespace Deployment.Repository.Virtual
{
    /// <summary>
    /// Type of reduction predicate.
    /// </summary>
    public class ReductionPredicate
    {
        /// <summary>
        /// Key to match.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Version to match (inclusive; optional).
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Lower bound of version to match (inclusive; optional).
        /// </summary>
        public string VersionFrom { get; set; }

        /// <summary>
        /// Upper bound of version to match (inclusive; optional).
        /// </summary>
        public string VersionTo { get; set; }
    }
}
