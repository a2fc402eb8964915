using System;
using System.Collections.Generic;

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Provides information about a type.
    /// </summary>
    public class TypeInformation
    {
        /// <summary>
        /// Gets or sets the unique GUID of the type.
        /// </summary>
        public Guid TypeGuid { get; set; }

        /// <summary>
        /// Gets or sets the full name of the type.
        /// </summary>
        public string TypeName { get; set; }
        
        /// <summary>
        /// Gets or sets the system interface of the type.
        /// </summary>
        public string SystemItf { get; set; }

        /// <summary>
        /// Gets or sets the assembly the type is forwarded to.
        /// </summary>
        public string TypeForwardedTo { get; set; }

        /// <summary>
        /// Gets or sets the assembly the type is forwarded from.
        /// </summary>
        public string TypeForwardedFrom { get; set; }

        /// <summary>
        /// Gets or sets the kind of the type.
        /// </summary>
        public TypeKind Kind { get; set; }

        /// <summary>
        /// Gets or sets the checksum of the type.
        /// </summary>
        public string Checksum { get; set; }

        /// <summary>
        /// Gets or sets the released enum members.
        /// </summary>
        public IDictionary<string, string> ReleasedEnumMembers { get; set; }

        /// <summary>
        /// Gets or sets the names of the implemented interface types.
        /// </summary>
        public ICollection<string> ItfTypes { get; set; }
    }
}
