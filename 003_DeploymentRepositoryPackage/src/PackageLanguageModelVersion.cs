using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package
{
    /// <summary>
    /// The "LanguageModelVersion" entry of a package: one version as text.
    /// </summary>
    public static class PackageLanguageModelVersion
    {
        /// <summary>
        /// Null when the text is not a version.
        /// </summary>
        public static SemanticVersion GetLanguageModelVersion(Stream stream)
        {
            using var reader = new StreamReader(stream);
            return SemanticVersion.TryParse(reader.ReadToEnd().Trim(), out var version) ? version : null;
        }
    }
}
