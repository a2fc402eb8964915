namespace Deployment.Search.Package.SearchCriteria
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Search criteria for a plug-in.
    /// </summary>
    public class PackageSearchPlugIn
    {
        /// <summary>
        /// Gets or sets the assembly name of the plug-in.
        /// </summary>
        /// <value>
        /// The assembly name of the plug-in.
        /// </value>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Gets or sets the processor architecture of the plug-in.
        /// </summary>
        /// <value>
        /// The processor architecture of the plug-in.
        /// </value>
        public ProcessorArchitecture? ProcessorArchitecture { get; set; }

        /// <summary>
        /// Gets or sets the title of the plug-in.
        /// </summary>
        /// <value>
        /// The title of the plug-in.
        /// </value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the description of the plug-in.
        /// </summary>
        /// <value>
        /// The description of the plug-in.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the company of the plug-in.
        /// </summary>
        /// <value>
        /// The company of the plug-in.
        /// </value>
        public string Company { get; set; }

        /// <summary>
        /// Gets or sets the product name of the plug-in.
        /// </summary>
        /// <value>
        /// The product name of the plug-in.
        /// </value>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the copyright of the plug-in.
        /// </summary>
        /// <value>
        /// The copyright of the plug-in.
        /// </value>
        public string Copyright { get; set; }

        /// <summary>
        /// Gets or sets the trademark of the plug-in.
        /// </summary>
        /// <value>
        /// The trademark of the plug-in.
        /// </value>
        public string Trademark { get; set; }

        /// <summary>
        /// Gets or sets the A&amp;P layer of the plug-in.
        /// </summary>
        /// <value>
        /// The A&amp;P layer of the plug-in.
        /// </value>
        public int? APLayer { get; set; }

        /// <summary>
        /// Gets or sets the license protection data of the plug-in.
        /// </summary>
        /// <value>
        /// The license protection data of the plug-in.
        /// </value>
        public ICollection<string> LicenseProtectionData { get; set; }

        /// <summary>
        /// Gets or sets the plug-in GUID.
        /// </summary>
        /// <value>
        /// The plug-in GUID.
        /// </value>
        public Guid? Guid { get; set; }

        /// <summary>
        /// Gets or sets the version of the plug-in.
        /// </summary>
        /// <value>
        /// The version of the plug-in.
        /// </value>
        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets the types defined in the plug-in.
        /// </summary>
        /// <value>
        /// The types defined in the plug-in.
        /// </value>
        public ICollection<PackageSearchType> Types { get; set; }
    }
}
