/*
 * Orders SemanticVersion values with a NuGet comparer in release-and-metadata mode; one shared
 * instance backs CompareTo, Equals and all the operators of SemanticVersion.
 */
namespace Deployment.Repository.Versioning
{
    /// <summary>
    /// Comparer for <see cref="SemanticVersion"/>.
    /// </summary>
    public class SemanticVersionComparer : System.Collections.Generic.IComparer<SemanticVersion>
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static readonly SemanticVersionComparer Instance = new SemanticVersionComparer();

        private static readonly NuGet.Versioning.VersionComparer s_nuGetVersionComparer =
            new NuGet.Versioning.VersionComparer(NuGet.Versioning.VersionComparison.VersionReleaseMetadata);

        private SemanticVersionComparer()
        {
        }

        /// <inheritdoc/>
        public int Compare(SemanticVersion x, SemanticVersion y)
        {
            var r = s_nuGetVersionComparer.Compare(x?.NuGetVersion, y?.NuGetVersion);
            if (r == 0)
            {
                // If NuGet reports a tie while the metadata strings still differ, string.Compare
                // decides, so such versions do not count as equal.
                if (x?.Metadata != y?.Metadata)
                    r = string.Compare(x?.Metadata, y?.Metadata);
            }
            return r;
        }
    }
}
