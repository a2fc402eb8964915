using System;
using System.Collections.Generic;
using System.Reflection;

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Represents a Plug-in component.
    /// </summary>
    public class PlugInComponent
    {
        /// <summary>
        /// Gets or sets the name of the Plug-in component.
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Gets or sets the file location of the Plug-in component.
        /// </summary>
        public string Codebase { get; set; }

        /// <summary>
        /// Gets or sets the processor architecture.
        /// </summary>
        public ProcessorArchitecture ProcessorArchitecture { get; set; }

        /// <summary>
        /// Gets or sets the title of the Plug-in component.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the description of the Plug-in component.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the company of the Plug-in component.
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// Gets or sets the product of the Plug-in component.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the copyright of the Plug-in component.
        /// </summary>
        public string Copyright { get; set; }

        /// <summary>
        /// Gets or sets the trademark of the Plug-in component.
        /// </summary>
        public string Trademark { get; set; }
        
        /// <summary>
        /// Gets or sets the AP layer of the plug-in component.
        /// </summary>
        public int? APLayer { get; set; }

        /// <summary>
        /// Gets or sets the license protection data.
        /// </summary>
        public ICollection<string> LicenseProtectionData { get; set; }

        /// <summary>
        /// Gets or sets alternative license protection data.
        /// </summary>
        public ICollection<string> AlternativeLicenseProtectionData { get; set; }

        /// <summary>
        /// Gets or sets the GUID of the Plug-in component.
        /// </summary>
        public Guid Guid { get; set; }

        /// <summary>
        /// Gets or sets the version of the Plug-in component.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets the key of the Plug-in component.
        /// </summary>
        public string PlugInKey { get; set; }

        /// <summary>
        /// Gets or sets the key flags of the Plug-in component.
        /// </summary>
        public ICollection<string> PlugInKeyFlags { get; set; }

        /// <summary>
        /// Gets or sets the alternative license information text resource name.
        /// </summary>
        public string AlternativeLicenseInformationTextResourceName { get; set; }

        /// <summary>
        /// Gets or sets the alternative license information text resource identifier.
        /// </summary>
        public string AlternativeLicenseInformationTextResourceIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the License Agreement resource name.
        /// </summary>
        public string LicenseAgreementResourceName { get; set; }
        
        /// <summary>
        /// Gets or sets the type infos.
        /// </summary>
        public ICollection<TypeInformation> TypeInfos { get; set; }

        /// <summary>
        /// Gets or sets the file dependencies.
        /// </summary>
        public RelatedFiles RelatedFiles { get; set; }
    }
}
