namespace Deployment.Search.Package.SearchCriteria
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Search criteria for a type.
    /// </summary>
    public class PackageSearchType
    {
        /// <summary>
        /// Gets or sets the type GUID.
        /// </summary>
        /// <value>
        /// The type GUID.
        /// </value>
        public Guid? Guid { get; set; }

        /// <summary>
        /// Gets or sets the type full name including the namespace.
        /// </summary>
        /// <value>
        /// The type full name including the namespace.
        /// </value>
        public string FullName { get; set; }

        /// <summary>
        /// Gets or sets the type system interface.
        /// </summary>
        /// <value>
        /// The type system interface.
        /// </value>
        public string SystemInterface { get; set; }

        /// <summary>
        /// Gets or sets the type interfaces.
        /// </summary>
        /// <value>
        /// The type interfaces.
        /// </value>
        public ICollection<string> Interfaces { get; set; }
    }
}
