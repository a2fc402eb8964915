namespace Deployment.Search.Package.SearchCriteria
{
    using Deployment.Repository.Versioning;

    /// <summary>
    /// Search criteria to use when filtering for referenced packages.
    /// </summary>
    public class PackageSearchReference
    {
        /// <summary>
        /// Gets or sets the referenced package identifier.
        /// </summary>
        /// <value>
        /// The referenced package identifier.
        /// </value>
        public string PackageId { get; set; }

        /// <summary>
        /// Gets or sets the referenced package version.
        /// </summary>
        /// <value>
        /// The referenced package version.
        /// </value>
        public VersionRange<SemanticVersion> PackageVersionRange { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the reference is optional.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the reference is optional; otherwise, <c>false</c>.
        /// </value>
        public bool? Optional { get; set; }
    }
}
