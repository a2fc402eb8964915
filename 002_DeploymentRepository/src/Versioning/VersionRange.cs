namespace Deployment.Repository.Versioning
{
    /// <summary>
    /// Type for version ranges.
    /// </summary>
    public class VersionRange<TVersion> where TVersion : class
    {
        private readonly System.Collections.Generic.IComparer<TVersion> _comparer;

        /// <summary>
        /// Initializes a version range.
        /// </summary>
        /// <param name="from">Lower bound (must be an existing version; inclusive); or null to ignore.</param>
        /// <param name="to">Upper bound (must be an existing version; inclusive); or null to ignore.</param>
        /// <param name="comparer"><see cref="System.Collections.Generic.IComparer{T}"/> to apply for comparisons.</param>
        public VersionRange(TVersion from, TVersion to, System.Collections.Generic.IComparer<TVersion> comparer)
        {
            this.From = from;
            this.To = to;
            this._comparer = comparer ?? throw new System.ArgumentNullException(nameof(comparer));
        }

        /// <summary>
        /// Lower bound (must be an existing version; inclusive); or null if ignored.
        /// </summary>
        public TVersion From { get; }

        /// <summary>
        /// Upper bound (must be an existing version; inclusive); or null if ignored.
        /// </summary>
        public TVersion To { get; }

        /// <summary>
        /// Checks if the range contains the specified version.
        /// </summary>
        /// <param name="version">Version to check.</param>
        /// <returns>true if contained; otherwise, false.</returns>
        public bool Contains(TVersion version)
        {
            if (version == null)
                throw new System.ArgumentNullException(nameof(version));

            // Both bounds are inclusive: with From 1.0 and To 2.0, 1.0 and 2.0 are contained and
            // 2.1 is not.
            if ((From != null) && (this._comparer.Compare(From, version) > 0))
                return false;

            if ((To != null) && (this._comparer.Compare(version, To) > 0))
                return false;

            return true;
        }

        /// <summary>
        /// Checks if the specified range overlaps this range.
        /// </summary>
        /// <param name="range">Range to check for overlap.</param>
        /// <returns>true if the ranges overlap; otherwise, false.</returns>
        public bool Overlaps(VersionRange<TVersion> range)
        {
            // A null bound is open, so it can never separate two ranges.
            bool Leq(TVersion firstFrom, TVersion secondTo)
            {
                if (firstFrom == null)
                    return true;

                if (secondTo == null)
                    return true;

                return (this._comparer.Compare(firstFrom, secondTo) <= 0);
            }

            if (range == null)
                throw new System.ArgumentNullException(nameof(range));

            // Two inclusive ranges overlap when each starts no later than the other ends;
            // [1.0,2.0] and [2.0,3.0] overlap at 2.0.
            var first = Leq(From, range.To);
            var second = Leq(range.From, To);
            return first && second;
        }
    }
}
