using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package.Metadata
{
    /// <summary>
    /// Represents a package reference.
    /// </summary>
    public class PackageReference
    {
        /// <summary>
        /// Gets or sets the referenced package.
        /// </summary>
        public PackageKey Key { get; set; }

        /// <summary>
        /// Gets or sets the minimum version.
        /// </summary>
        public SemanticVersion MinimumVersion { get; set; }

        /// <summary>
        /// Gets or sets the maximum version. May be <see langword="null"/>.
        /// </summary>
        public SemanticVersion MaximumVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this reference is optional.
        /// </summary>
        public bool Optional { get; set; }
    }
}
