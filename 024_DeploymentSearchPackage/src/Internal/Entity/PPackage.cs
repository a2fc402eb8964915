#nullable disable
using System;
using System.Collections.Generic;
using Deployment.Repository.Versioning;
using Deployment.Search.Internal;

namespace Deployment.Search.Package.Internal.Entity
{
    public class PPackage : IRootEntity
    {
        public int Id { get; set; }
        public string RepositoryName { get; set; }
        /// <summary>
        /// Nullable, so a package can be stored without a GUID identifier. Id is the key EF Core
        /// uses by convention.
        /// </summary>
        public Guid? PackageId { get; set; }
        public string PackageId2 { get; set; }
        public string PackageId2Lower { get; set; }
        public SemanticVersion Version { get; set; }
        public string ETag { get; set; }
        public string ETagLower { get; set; }
        /// <summary>
        /// Null means the package sets no installer requirement.
        /// RequiredInstallerVersionSearchEvaluator then lets it match any range.
        /// </summary>
        public SemanticVersion RequiredInstallerVersion { get; set; }
        public ICollection<PName> Name { get; set; }
        public ICollection<PVendor> Vendor { get; set; }
        public ICollection<PCopyright> Copyright { get; set; }
        public ICollection<PDescription> Description { get; set; }
        public ICollection<PPlugIn> PlugIns { get; set; }
        public ICollection<PTag> Tags { get; set; }
    }
}
