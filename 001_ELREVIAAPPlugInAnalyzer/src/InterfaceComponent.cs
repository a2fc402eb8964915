using System.Collections.Generic;
using System.Reflection;

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Represents an Interface component.
    /// </summary>
    public class InterfaceComponent
    {
        /// <summary>
        /// Gets or sets the name of the component.
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Gets or sets the file location of the component.
        /// </summary>
        public string Codebase { get; set; }

        /// <summary>
        /// Gets or sets the assembly runtime version.
        /// </summary>
        public string RuntimeVersion { get; set; }

        /// <summary>
        /// Gets or sets the processor architecture.
        /// </summary>
        public ProcessorArchitecture ProcessorArchitecture { get; set; }

        /// <summary>
        /// Gets or sets the file dependencies.
        /// </summary>
        public RelatedFiles RelatedFiles { get; set; }

        /// <summary>
        /// Gets or sets the type infos.
        /// </summary>
        public ICollection<TypeInformation> TypeInfos { get; set; }
    }
}
