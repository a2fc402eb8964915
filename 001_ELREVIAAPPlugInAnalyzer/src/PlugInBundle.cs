using System.Collections.Generic;

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Represents a Plug-in bundle.
    /// </summary>
    public class PlugInBundle
    {
        /// <summary>
        /// Gets or sets the Plug-in components.
        /// </summary>
        public ICollection<PlugInComponent> PlugInComponents { get; set; }

        /// <summary>
        /// Gets or sets the interface components the Plug-in components depend on.
        /// </summary>
        public ICollection<InterfaceComponent> InterfaceComponents { get; set; }

        /// <summary>
        /// Gets or sets the GAC components the Plug-in components depend on.
        /// </summary>
        public ICollection<GacComponent> GacComponents { get; set; }

        /// <summary>
        /// Gets or sets the License Agreement resources of interface or GAC components.
        /// </summary>
        public ICollection<LicenseAgreementResourceInfo> DependentLicenseAgreementResourceInfos { get; set; }

        /// <summary>
        /// Gets or sets the failed dependencies.
        /// </summary>
        public ICollection<FailedDependency> FailedDependencies { get; set; }
    }
}
