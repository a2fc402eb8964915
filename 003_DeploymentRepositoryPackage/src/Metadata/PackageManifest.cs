using Deployment.Repository.Metadata;
using Deployment.Repository.Versioning;
using System.Collections.Generic;

namespace Deployment.Repository.Package.Metadata
{
    /// <summary>
    /// Represents package manifest.
    /// </summary>
    public class PackageManifest
    {
        /// <summary>
        /// Gets or sets the package key.
        /// </summary>
        public PackageKey Key { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        public SemanticVersion Version { get; set; }

        /// <summary>
        /// Gets or sets the minimum version of the installer needed for this package.
        /// </summary>
        public SemanticVersion RequiredInstallerVersion { get; set; }

        /// <summary>
        /// Gets or sets the package name.
        /// </summary>
        public LocalizedStringTable Name { get; set; }

        /// <summary>
        /// Gets or sets the package vendor.
        /// </summary>
        public LocalizedStringTable Vendor { get; set; }

        /// <summary>
        /// Gets or sets the package copyright.
        /// </summary>
        public LocalizedStringTable Copyright { get; set; }

        /// <summary>
        /// Gets or sets the package description.
        /// </summary>
        public LocalizedStringTable Description { get; set; }

        /// <summary>
        /// Gets or sets the build number.
        /// </summary>
        public string Build { get; set; }

        /// <summary>
        /// Gets or sets the references.
        /// </summary>
        public ICollection<PackageReference> References { get; set; }

        /// <summary>
        /// Gets or sets the path of an embedded HTML document.<para />
        /// The path is relative to the root of the package archive.
        /// </summary>
        internal LocalizedStringTable HtmlPath { get; set; }

        /// <summary>
        /// Gets or sets the path of a license agreement.<para />
        /// The path is relative to the root of the package archive.
        /// </summary>
        internal LocalizedStringTable LicenseAgreementPath { get; set; }

        /// <summary>
        /// Gets or sets the path of a README document.<para />
        /// The path is relative to the root of the package archive.
        /// </summary>
        internal LocalizedStringTable ReadMePath { get; set; }

        /// <summary>
        /// Gets or sets the icon path.<para />
        /// The path is relative to the root of the package archive.
        /// </summary>
        internal string IconPath { get; set; }
        
        /// <summary>
        /// Gets or sets the components.
        /// </summary>
        public ICollection<PackageComponent> Components { get; set; }
    }
}
