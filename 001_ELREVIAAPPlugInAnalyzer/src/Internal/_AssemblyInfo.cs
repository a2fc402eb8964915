using System.Reflection;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    /// <summary>
    /// What the analyzer read from one assembly file.
    /// </summary>
    internal class _AssemblyInfo
    {
        public string Location { get; set; }
        public string Name { get; set; }
        public Version Version { get; set; }
        public string Culture { get; set; }
        public string PublicKeyToken { get; set; }
        public ProcessorArchitecture ProcessorArchitecture { get; set; }
        public string RuntimeVersion { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? Company { get; set; }
        public string? Product { get; set; }
        public string? Copyright { get; set; }
        public string? Trademark { get; set; }
        /// <summary>Null unless the assembly carries a plug-in GUID.</summary>
        public _PlugInInfo? PlugInInfo { get; set; }
        public string? LicenseAgreementResourceName { get; set; }
        public ICollection<_TypeInfo> Types { get; set; } = Array.Empty<_TypeInfo>();
        /// <summary>Full names of the types this assembly forwards to another one.</summary>
        public ICollection<string> ExportedTypes { get; set; } = Array.Empty<string>();
        public ICollection<string> TypeReferences { get; set; } = Array.Empty<string>();
        /// <summary>Full names of the referenced assemblies.</summary>
        public ICollection<string> AssemblyReferences { get; set; } = Array.Empty<string>();
        public ICollection<string> ModuleFiles { get; set; } = Array.Empty<string>();
        public IList<_AdditionalFileReference> AdditionalFileReferences { get; set; }
    }

    internal class _PlugInInfo
    {
        public Guid Guid { get; set; }
        public string? Key { get; set; }
        public ICollection<string>? KeyFlags { get; set; }
        public int? APLayer { get; set; }
        public ICollection<string>? LicenseProtectionData { get; set; }
        public ICollection<string>? AlternativeLicenseProtectionData { get; set; }
        public string? AlternativeLicenseInformationTextResourceName { get; set; }
        public string? AlternativeLicenseInformationTextResourceIdentifier { get; set; }
    }

    internal class _AdditionalFileReference
    {
        public string[] FileReferences { get; set; }
        public bool Optional { get; set; }
        public bool UsePatternMatching { get; set; }
    }
}
