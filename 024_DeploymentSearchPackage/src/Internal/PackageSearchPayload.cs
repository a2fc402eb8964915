namespace Deployment.Search.Package.Internal
{
    using System.Collections.Generic;
    using Deployment.Repository.Package.Metadata;
    using ELREVIA.APPlugInAnalyzer;

    /// <summary>
    /// Represents a package search payload, containing the versions of a specific package.
    /// </summary>
    public class PackageSearchPayload
    {
        /// <summary>
        /// Gets or sets the e-tag of the package file.
        /// </summary>
        /// <value>
        /// The e-tag of the package file.
        /// </value>
        internal string ETag { get; set; }

        /// <summary>
        /// Gets or sets the package manifest.
        /// </summary>
        /// <value>
        /// The package manifest.
        /// </value>
        internal PackageManifest PackageManifest { get; set; }

        /// <summary>
        /// Gets or sets the plug-in bundle.
        /// </summary>
        /// <value>
        /// The plug-in bundle.
        /// </value>
        internal PlugInBundle PlugInBundle { get; set; }

        /// <summary>
        /// Gets or sets the tags.
        /// </summary>
        /// <value>
        /// The tags.
        /// </value>
        internal ICollection<string> Tags { get; set; }
    }
}
