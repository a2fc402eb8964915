using Deployment.Repository.Metadata;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Newtonsoft.Json;

namespace Deployment.Repository.Package
{
    public class PackageBrowseData : ArtifactBrowseData<PackageKey, SemanticVersion>
    {
        /// <summary>
        /// Converter set to hand to JSON serialization of this type; the helper prepares it from
        /// converters for package items and dependencies.
        /// </summary>
        public static readonly JsonConverter[] RequiredJsonConverters =
            ArtifactBrowseDataHelper.PrepareJsonConverters(new JsonConverter[] { new PackageItemConverter(), new PackageDependencyConverter() });

        public PackageBrowseData(PackageKey key, SemanticVersion version) : base(key, version) { }

        public LocalizedStringTable Vendor { get; set; }
        public LocalizedStringTable Description { get; set; }
        public LocalizedStringTable Copyright { get; set; }
        public ICollection<string> Tags { get; set; }
        public ICollection<PackageComponent> Components { get; set; }
        public ICollection<PackageReference> References { get; set; }
        public SemanticVersion RequiredInstallerVersion { get; set; }
        public SemanticVersion LanguageModelVersion { get; set; }
        public bool Is64BitCompatible { get; set; }

        /// <summary>
        /// Replaces the version given at construction; the key stays as it was.
        /// </summary>
        public void SetVersion(SemanticVersion version) => Version = version;
    }
}
