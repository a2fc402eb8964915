/*
 * Implements package queries that read a package's zip archive and its package.manifest entry,
 * whatever way the archive is obtained. Each public method calls the abstract Unzip to get a fresh
 * archive, works on it and disposes it before returning, so calls share no open archive.
 * FillBrowseData gathers several values from one archive to avoid reopening it. Subclasses supply
 * Unzip, certificate extraction and the exception type raised for bad or missing entries.
 */
using Deployment.Common;
using Deployment.Repository.Metadata;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Deployment.Repository.Package.Internal
{
    internal abstract class PackageHandlerBase<TDownload>
    {
        protected PackageHandlerBase(IEnvironment environment)
        {
            // The environment's file system backs the temporary streams and path handling in the
            // methods below.
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public PackageManifest GetPackageManifest(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                return GetPackageManifest(archive);
            }
        }

        public XDocument GetPackageManifestXml(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            using (Stream stream = GetPackageManifestEntry(archive).Open())
            {
                return XDocument.Load(stream);
            }
        }

        public LocalizedStreamTable GetHtml(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                PackageManifest manifest = GetPackageManifest(archive);
                return ConstructLocalizedStreamFromLocalizedPath(archive, manifest.HtmlPath);
            }
        }

        public LocalizedStreamTable GetLicenseAgreement(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                PackageManifest manifest = GetPackageManifest(archive);
                return ConstructLocalizedStreamFromLocalizedPath(archive, manifest.LicenseAgreementPath);
            }
        }

        public byte[] GetIcon(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                PackageManifest manifest = GetPackageManifest(archive);
                // A manifest without an icon yields an empty array, while a declared icon that is
                // missing from the archive is an error.
                if (manifest.IconPath == null)
                {
                    return Array.Empty<byte>();
                }

                ZipArchiveEntry entry = archive.SafeGetEntry(manifest.IconPath);

                if (entry == null)
                {
                    throw CreateRepositoryException("The package defines an icon, but it could not be found.", null);
                }

                // The entry is buffered through a TemporaryStream and returned as a byte array, so
                // the result does not depend on the archive, which is disposed on return.
                using (TemporaryStream iconStream = new TemporaryStream(_environment.FileSystem, 1048576, true))
                using (Stream entryStream = entry.Open())
                {
                    entryStream.CopyTo(iconStream);
                    return iconStream.ToArray();
                }
            }
        }

        public LocalizedStreamTable GetReadMe(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                PackageManifest manifest = GetPackageManifest(archive);
                return ConstructLocalizedStreamFromLocalizedPath(archive, manifest.ReadMePath);
            }
        }

        public bool Is64BitCompatible(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                PackageManifest manifest = GetPackageManifest(archive);
                return Is64BitCompatible(archive, manifest);
            }
        }

        public bool IsUninstallationProhibited(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                // Only the presence of this marker entry matters; its content is not read.
                return archive.SafeGetEntry("ProhibitUninstallation") != null;
            }
        }

        public Stream GetReleaseNotes(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                // The returned stream is a separate in-memory zip, so it stays usable after the
                // package archive is disposed; it is null when the package has no release notes.
                return PackReleaseNotesToZip(archive);
            }
        }

        public void FillBrowseData(PackageBrowseData browseData, TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                // One archive and one manifest parse serve every field below.
                PackageManifest manifest = GetPackageManifest(archive);

                // Note: extracting the certificates here is too expensive. This has to be done by the caller explicitly.

                browseData.Name = manifest.Name;
                browseData.Description = manifest.Description;
                browseData.Vendor = manifest.Vendor;
                browseData.Copyright = manifest.Copyright;
                browseData.RequiredInstallerVersion = manifest.RequiredInstallerVersion;
                browseData.References = manifest.References;
                browseData.Components = manifest.Components;
                browseData.SetVersion(manifest.Version);
                browseData.Is64BitCompatible = Is64BitCompatible(archive, manifest);
                browseData.Tags = GetTags(archive);
                browseData.LanguageModelVersion = GetLanguageModelVersion(archive);
            }
        }

        private Stream PackReleaseNotesToZip(ZipArchive archive)
        {
            // Matches any entry whose full path begins with "Release Notes", ignoring case, so
            // both a folder of that name and a single file such as "Release Notes.txt" qualify;
            // entry paths are kept unchanged in the new archive.
            List<ZipArchiveEntry> entries = archive.Entries.Where(entry => entry.FullName.StartsWith("Release Notes", StringComparison.InvariantCultureIgnoreCase)).ToList();

            if (entries.Any())
            {
                MemoryStream memoryStream = new MemoryStream();
                // leaveOpen keeps the memory stream alive when this archive is disposed. Disposal
                // writes the zip's central directory, so the stream is only rewound and returned
                // after the block ends.
                using (ZipArchive releaseNotesArchive = new ZipArchive(memoryStream, ZipArchiveMode.Update, leaveOpen: true))
                {
                    foreach (ZipArchiveEntry entry in entries)
                    {
                        using Stream entryStream = releaseNotesArchive.CreateEntry(entry.FullName).Open();
                        using Stream sourceEntryStream = entry.Open();
                        sourceEntryStream.CopyTo(entryStream);
                    }
                }

                memoryStream.Position = 0;
                return memoryStream;
            }

            return null;
        }

        public bool HasThirdPartyLicenses(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                PackageManifest manifest = GetPackageManifest(archive);
                // The license archive path is built from the neutral name and the version text:
                // name "Tool" with a version printing as 1.2.0 gives "License/Tool 1.2.0.zip". A
                // null name leaves the name part empty.
                string licenseZip = $"License/{manifest.Name?.Neutral} {manifest.Version}.zip";
                return archive.SafeGetEntry(licenseZip) != null;
            }
        }

        public LocalizedStreamTable GetThirdPartyLicenses(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                PackageManifest manifest = GetPackageManifest(archive);
                string licenseZip = $"License/{manifest.Name?.Neutral} {manifest.Version}.zip";
                return ConstructLocalizedStreamFromLocalizablePath(archive, licenseZip);
            }
        }

        public ICollection<string> GetTags(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                return GetTags(archive);
            }
        }

        private ICollection<string> GetTags(ZipArchive archive)
        {
            // A missing Tags entry returns null rather than an empty collection.
            ZipArchiveEntry tagsEntry = archive.SafeGetEntry("Tags");
            if (tagsEntry == null)
            {
                return null;
            }

            using (Stream tagsStream = tagsEntry.Open())
            {
                return PackageTags.GetAllValidTags(tagsStream);
            }
        }

        public SemanticVersion GetLanguageModelVersion(TDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                return GetLanguageModelVersion(archive);
            }
        }

        private SemanticVersion GetLanguageModelVersion(ZipArchive archive)
        {
            // Returns null when the archive has no LanguageModelVersion entry.
            ZipArchiveEntry languageModelEntry = archive.SafeGetEntry("LanguageModelVersion");
            if (languageModelEntry == null)
            {
                return null;
            }

            using (Stream languageModelStream = languageModelEntry.Open())
            {
                return PackageLanguageModelVersion.GetLanguageModelVersion(languageModelStream);
            }
        }

        private PackageManifest GetPackageManifest(ZipArchive archive)
        {
            using (Stream stream = GetPackageManifestEntry(archive).Open())
            {
                PackageManifestParser parser = new PackageManifestParser(stream);
                return parser.Parse();
            }
        }

        private ZipArchiveEntry GetPackageManifestEntry(ZipArchive archive)
        {
            // Every manifest-based query depends on this entry, so its absence raises the
            // subclass's repository exception.
            ZipArchiveEntry entry = archive.SafeGetEntry("package.manifest");

            if (entry == null)
            {
                throw CreateRepositoryException("Package.manifest could not be found.", null);
            }

            return entry;
        }

        private bool Is64BitCompatible(ZipArchive archive, PackageManifest manifest)
        {
            // Without the marker entry, a package counts as 64-bit compatible only if no component
            // holds a PlugIn item. Components with only visualization items give true, and a
            // manifest with no components also gives true because All is true on an empty
            // sequence.
            if (archive.SafeGetEntry("64BitCompatible") == null)
            {
                return manifest.Components.All(comp => !comp.Items.OfType<PlugIn>().Any());
            }

            return true;
        }

        private LocalizedStreamTable ConstructLocalizedStreamFromLocalizedPath(ZipArchive archive, LocalizedStringTable paths)
        {
            // A manifest that declares no path for this document yields null.
            if (paths == null)
            {
                return null;
            }

            return new LocalizedStreamTable(archive, paths, _environment.FileSystem);
        }

        /// <summary>
        /// Collects a generic file and its culture-specific siblings into a table keyed by culture,
        /// with the generic file under the invariant culture. For License/Tool 1.2.0.zip the
        /// sibling prefix is "License/Tool 1.2.0_" and the extension is ".zip". License/Tool
        /// 1.2.0_de-DE.zip therefore maps to de-DE, because the text after the prefix is cut at its
        /// first dot.
        /// </summary>
        private LocalizedStreamTable ConstructLocalizedStreamFromLocalizablePath(ZipArchive archive, string genericFilePath)
        {
            var fileSystem = _environment.FileSystem;
            var pathService = fileSystem.Path;
            var resultPaths = new Dictionary<CultureInfo, string>();

            var genericLicenseEntry = archive.SafeGetEntry(genericFilePath);
            if (genericLicenseEntry != null)
            {
                resultPaths[CultureInfo.InvariantCulture] = genericLicenseEntry.FullName;
                string localizedFilePrefix = pathService.ChangeExtension(genericLicenseEntry.FullName, null) + "_";
                string extension = pathService.GetExtension(genericLicenseEntry.FullName);

                foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith(localizedFilePrefix) && e.FullName.EndsWith(extension)))
                {
                    try
                    {
                        // Names that CultureInfo does not recognize throw CultureNotFoundException
                        // and are skipped, and the other cultures stay in place.
                        var culture = new CultureInfo(entry.FullName.Substring(localizedFilePrefix.Length).Split('.').First());
                        resultPaths[culture] = entry.FullName;
                    }
                    catch (CultureNotFoundException)
                    {
                        continue;
                    }
                }

                if (resultPaths.Count > 0)
                {
                    return ConstructLocalizedStreamFromLocalizedPath(archive, new LocalizedStringTable(resultPaths));
                }
            }

            // Null is returned when the generic entry is absent, even if localized siblings exist.
            return null;
        }

        /// <summary>
        /// These are implemented per download type: how certificate data is read, how a download
        /// becomes a readable archive that the caller disposes, and which exception type reports
        /// malformed packages.
        /// </summary>
        public abstract Metadata.CertificateInfo GetCertificateInfo(TDownload download);
        protected abstract ZipArchive Unzip(TDownload download);
        protected abstract Exception CreateRepositoryException(string message, Exception innerException);

        /// <summary>
        /// Set once in the constructor and never null.
        /// </summary>
        protected readonly IEnvironment _environment;
    }
}
