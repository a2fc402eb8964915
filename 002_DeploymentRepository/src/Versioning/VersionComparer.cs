/*
 * Orders System.Version values through its relational and equality operators and returns only 1, 0
 * or -1; one shared instance is exposed and the private constructor prevents others.
 */
namespace Deployment.Repository.Versioning
{
    /// <summary>
    /// Comparer for <see cref="System.Version"/>.
    /// </summary>
    public class VersionComparer : System.Collections.Generic.IComparer<System.Version>
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static readonly VersionComparer Instance = new VersionComparer();

        private VersionComparer()
        {
        }

        /// <inheritdoc/>
        public int Compare(System.Version x, System.Version y)
        {
            if (x > y)
                return 1;

            if (x == y)
                return 0;

            return -1;
        }
    }
}
