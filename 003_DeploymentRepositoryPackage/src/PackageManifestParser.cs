/*
 * Turns a package manifest XML stream into a PackageManifest in one pass. Parse loads the whole
 * document, checks the root element and reads each field through small static helpers. Missing
 * optional elements become null. A missing Version, a bad key, a bad version text or an unknown
 * item or dependency element ends parsing with FormatException.
 */
using Deployment.Repository.Metadata;
using Deployment.Repository.Package.Internal;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using System.Globalization;
using System.Xml.Linq;

namespace Deployment.Repository.Package
{
    /// <summary>
    /// Reads a package.manifest: a Package element with Id and/or Id2, Version, optional
    /// RequiredInstallerVersion, Build, Icon, localizable Name, Vendor, Copyright, Description,
    /// Html, LicenseAgreement, ReadMe (one element per Language attribute, none for neutral),
    /// References/Reference and Components/Component with Items and Dependencies.
    /// </summary>
    public class PackageManifestParser
    {
        /// <summary>
        /// Stream given at construction; nothing in this class disposes it.
        /// </summary>
        private readonly Stream _stream;

        public PackageManifestParser(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public PackageManifest Parse()
        {
            XElement root = XDocument.Load(_stream).Root;
            // Only the local name is compared, so a Package root in any XML namespace passes this
            // check.
            if (root?.Name.LocalName != "Package")
                throw new FormatException("The manifest has no Package element.");

            // The string casts of XElement and XAttribute yield null for absent nodes, so optional
            // fields stay null. References and Components take every Reference or Component under
            // any References or Components element, in document order. A component without an Id
            // gets 0, and a reference without Optional is treated as not optional.
            return new PackageManifest
            {
                Key = ParseKey(root, true),
                Version = ParseVersion((string)root.Element("Version")) ?? throw new FormatException("The manifest has no Version."),
                RequiredInstallerVersion = ParseVersion((string)root.Element("RequiredInstallerVersion")),
                Build = (string)root.Element("Build"),
                Name = ParseLocalized(root, "Name"),
                Vendor = ParseLocalized(root, "Vendor"),
                Copyright = ParseLocalized(root, "Copyright"),
                Description = ParseLocalized(root, "Description"),
                HtmlPath = ParseLocalized(root, "Html"),
                LicenseAgreementPath = ParseLocalized(root, "LicenseAgreement"),
                ReadMePath = ParseLocalized(root, "ReadMe"),
                IconPath = (string)root.Element("Icon"),
                References = root.Elements("References").Elements("Reference").Select(r => new PackageReference
                {
                    Key = ParseKey(r, false),
                    MinimumVersion = ParseVersion((string)r.Attribute("MinimumVersion")),
                    MaximumVersion = ParseVersion((string)r.Attribute("MaximumVersion")),
                    Optional = (bool?)r.Attribute("Optional") ?? false
                }).ToList(),
                Components = root.Elements("Components").Elements("Component").Select(c => new PackageComponent
                {
                    Id = (int?)c.Attribute("Id") ?? 0,
                    Name = ParseLocalized(c, "Name"),
                    Description = ParseLocalized(c, "Description"),
                    RequiredCompilerVersion = c.Element("RequiredCompilerVersion") is XElement v ? Version.Parse(v.Value) : null,
                    Items = c.Elements("Items").Elements().Select(ParseItem).ToList(),
                    Dependencies = c.Elements("Dependencies").Elements().Select(ParseDependency).ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// Id and Id2 are child elements of the Package element and attributes of a Reference.
        /// </summary>
        private static PackageKey ParseKey(XElement e, bool fromElements)
        {
            // A Package element carries the key parts as child elements and a Reference carries
            // them as attributes; either part may be absent and is then null here.
            string id = fromElements ? (string)e.Element("Id") : (string)e.Attribute("Id");
            string id2 = fromElements ? (string)e.Element("Id2") : (string)e.Attribute("Id2");
            // Validation failures arrive as ArgumentException and are rethrown as FormatException,
            // so a bad key surfaces like the other manifest format errors, with the original kept
            // as inner exception.
            try
            {
                PackageHandlerBare.ValidatePackageKeyParts(id, id2, out Guid? guid);
                return new PackageKey { Id = guid, Id2 = id2 };
            }
            catch (ArgumentException ex)
            {
                throw new FormatException("Invalid package key: " + ex.Message, ex);
            }
        }

        private static SemanticVersion ParseVersion(string s)
        {
            // An absent element or attribute means no version and gives null; only text that is
            // present but cannot be parsed throws.
            if (s == null) return null;
            // Example: " 1.2.3 " is trimmed to "1.2.3" before parsing; the error message quotes
            // the untrimmed text.
            return SemanticVersion.TryParse(s.Trim(), out var v) ? v : throw new FormatException($"Invalid version '{s}'.");
        }

        private static LocalizedStringTable ParseLocalized(XElement parent, string name)
        {
            // Every element of that name becomes one entry, keyed by the culture of its Language
            // attribute, or by the invariant culture when it has none.
            var elements = parent.Elements(name).ToList();
            if (elements.Count == 0) return null;
            // ToDictionary throws ArgumentException when two elements share a language, such as
            // two Name elements without Language, and an unknown culture name throws from
            // GetCultureInfo.
            return new LocalizedStringTable(elements.ToDictionary(
                e => e.Attribute("Language") is XAttribute l ? CultureInfo.GetCultureInfo(l.Value) : CultureInfo.InvariantCulture,
                e => e.Value));
        }

        /// <summary>
        /// Items are told apart by element name alone; their attributes and content are not read.
        /// </summary>
        private static PackageItem ParseItem(XElement e) => e.Name.LocalName switch
        {
            "PlugIn" => new PlugIn(),
            "VisualizationStyle" => new VisualizationStyle(),
            "VisualizationExtensions" => new VisualizationExtensions(),
            _ => throw new FormatException($"Unknown package item '{e.Name}'.")
        };

        /// <summary>
        /// An absent Path or Version attribute leaves null. The explicit Guid cast of an absent
        /// PlugIn attribute throws, and so does PlugIn text that is not a Guid.
        /// </summary>
        private static PackageDependency ParseDependency(XElement e) => e.Name.LocalName switch
        {
            "MinimumProfile" => new MinimumProfileDependency { Path = (string)e.Attribute("Path") },
            "MinimumPlugInVersion" => new MinimumPlugInVersionDependency { PlugIn = (Guid)e.Attribute("PlugIn"), Version = ParseVersion((string)e.Attribute("Version")) },
            "MaximumPlugInVersion" => new MaximumPlugInVersionDependency { PlugIn = (Guid)e.Attribute("PlugIn"), Version = ParseVersion((string)e.Attribute("Version")) },
            _ => throw new FormatException($"Unknown package dependency '{e.Name}'.")
        };
    }
}
