using System.Collections.Generic;

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Provides information about a component's dependencies.
    /// </summary>
    public class RelatedFiles
    {
        /// <summary>
        /// Gets or sets linked resources.
        /// </summary>
        public ICollection<string> LinkedResources { get; set; }

        /// <summary>
        /// Gets module files.
        /// </summary>
        public ICollection<string> ModuleFiles { get; internal set; }

        /// <summary>
        /// Gets satellite assemblies.
        /// </summary>
        public ICollection<string> SatelliteAssemblies { get; internal set; }
    }
}
