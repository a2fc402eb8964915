/*
 * Builds a reduced copy of a package archive that keeps only its manifest, descriptive files and
 * signature data. The storage overload downloads the object into a temporary stream. The stream
 * overload extracts certificate data, parses the manifest to choose entry names, and writes those
 * entries with a certInfo folder into a new archive. The result goes to a caller-supplied handler
 * together with the object's ETag, and the package id from the manifest is returned. Failures
 * other than storage errors become a null result.
 */
using Deployment.Common;
using Deployment.Repository.Metadata;
using Deployment.Repository.Package.Internal;
using Deployment.Repository.Package.Metadata;
using Deployment.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository.Package.Source
{
    public static class FullPackageAnalyzer
    {
        public static async Task<PackageId> AnalyzeAsync(IStorage sourceStorage, string storageKey, IFileSystem fileSystem, Func<string, TemporaryStream, Task> resultHandler, CancellationToken cancellationToken)
        {
            try
            {
                using var soc = await sourceStorage.GetObjectContentAsync(storageKey, null, cancellationToken);
                // The content is copied into a temporary stream because the analysis rewinds it to
                // position 0 after certificate extraction.
                using var sourceStream = await OpenTemporaryStreamFromAsync(soc.Stream, fileSystem);

                (var packageId, var destinationStream) = await AnalyzeAsync(sourceStream, fileSystem, cancellationToken);
                if (destinationStream is null)
                    return null;

                // The reduced archive is disposed when the handler's task completes, so the
                // handler must finish reading it before then.
                using (destinationStream)
                {
                    await resultHandler(soc.Metadata.ETag, destinationStream);
                    return packageId;
                }
            }
            catch (StorageException)
            {
                throw;
            }
            catch
            {
                // This bare catch also receives the OperationCanceledException that the stream
                // overload rethrows, so cancellation ends here as null too.
                return null;
            }
        }

        public static async Task<(PackageId, TemporaryStream)> AnalyzeAsync(Stream sourceStream, IFileSystem fileSystem, CancellationToken cancellationToken)
        {
            try
            {
                var certificateInfo = GetCertificateInfo(sourceStream);
                // Rewinds after certificate extraction so that the ZipArchive reads from the
                // start, wherever extraction left the position.
                sourceStream.Position = 0;

                using var sourceArchive = new ZipArchive(sourceStream, ZipArchiveMode.Read, true);
                (var filesToExtract, var packageId) = AnalyzePackageManifest(sourceArchive, fileSystem);

                var destinationStream = await CreateDestinationArchiveAsync(sourceArchive, filesToExtract, certificateInfo, fileSystem, cancellationToken);
                return (packageId, destinationStream);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A malformed archive or manifest yields (null, null), which the storage overload
                // turns into a null id without calling the handler.
                return (null, null);
            }
        }

        private static async Task<TemporaryStream> OpenTemporaryStreamFromAsync(Stream stream, IFileSystem fileSystem)
        {
            var result = new TemporaryStream(fileSystem, 1048576, true);
            await stream.CopyToAsync(result);

            result.Position = 0;
            return result;
        }

        /// <summary>
        /// Keeps only the parts the extractor found, under the keys certificate, tsaTimestamp and
        /// tsaCertificate; a null extractor result gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, byte[]> GetCertificateInfo(Stream stream)
        {
            var result = new Dictionary<string, byte[]>();

            var certInfo = CertificateExtractor.ExtractCertificate(stream);

            if (certInfo?.Certificate is not null)
            {
                result["certificate"] = certInfo.Certificate;
            }

            if (certInfo?.TsaTimestamp is not null)
            {
                result["tsaTimestamp"] = certInfo.TsaTimestamp;
            }

            if (certInfo?.TsaCertificate is not null)
            {
                result["tsaCertificate"] = certInfo.TsaCertificate;
            }

            return result;
        }

        private static (List<string> filesToExtract, PackageId packageId) AnalyzePackageManifest(ZipArchive archive, IFileSystem fileSystem)
        {
            var filesToExtract = new List<string>
            {
                "package.manifest",
                "64BitCompatible",
                "ProhibitUninstallation",
                "Tags",
                "LanguageModelVersion"
            };
            // Release notes are matched by name prefix, so every entry whose full path starts with
            // Release Notes is kept.
            filesToExtract.AddRange(
                from e in archive.Entries
                where e.FullName.StartsWith("Release Notes")
                select e.FullName);

            using var manifestStream = archive.SafeGetEntry("package.manifest").Open();
            using var tempStream = new TemporaryStream(fileSystem, 1048576, true);

            manifestStream.CopyTo(tempStream);
            tempStream.Position = 0;
            var parser = new PackageManifestParser(tempStream);
            var manifest = parser.Parse();

            filesToExtract.AddRange(EnumerateLocalizedPaths(manifest.HtmlPath));
            filesToExtract.AddRange(EnumerateLocalizedPaths(manifest.LicenseAgreementPath));
            filesToExtract.AddRange(EnumerateLocalizedPaths(manifest.ReadMePath));

            if (manifest.IconPath is not null)
            {
                filesToExtract.Add(manifest.IconPath);
            }

            // Example: with neutral name Foo and a version that renders as 1.2.0, this adds
            // License/Foo 1.2.0.zip, and the query below adds entries such as License/Foo
            // 1.2.0_de.zip.
            filesToExtract.Add($"License/{manifest.Name?.Neutral} {manifest.Version}.zip");
            filesToExtract.AddRange(
                from e in archive.Entries
                where e.FullName.StartsWith($"License/{manifest.Name?.Neutral} {manifest.Version}_") && e.FullName.EndsWith(".zip")
                select e.FullName);

            return (filesToExtract, new PackageId(manifest.Key!, manifest.Version!));
        }

        private static async Task<TemporaryStream> CreateDestinationArchiveAsync(ZipArchive sourceArchive, List<string> filesToExtract, Dictionary<string, byte[]> certificateInfo, IFileSystem fileSystem, CancellationToken cancellationToken)
        {
            var result = new TemporaryStream(fileSystem, 1048576, true);
            // The destination archive must be disposed before rewinding, because ZipArchive writes
            // its central directory on dispose; leaveOpen keeps the temporary stream usable
            // afterwards.
            using (var destinationArchive = new ZipArchive(result, ZipArchiveMode.Create, true))
            {
                foreach (var s in filesToExtract)
                    await sourceArchive.CopyToAsync(destinationArchive, s, cancellationToken);

                WriteCertificateInfo(destinationArchive, certificateInfo);
            }

            result.Position = 0;
            return result;
        }

        /// <summary>
        /// Yields one path for each language defined in the table, and nothing for a null table.
        /// </summary>
        private static IEnumerable<string> EnumerateLocalizedPaths(LocalizedStringTable lst)
        {
            if (lst is null)
                yield break;

            foreach (var language in lst.GetDefinedLanguages())
                yield return lst.GetLocalized(language);
        }

        private static void WriteCertificateInfo(ZipArchive destination, Dictionary<string, byte[]> certificateInfo)
        {
            // With no certificate data, a single empty certInfo/none entry is written, so every
            // reduced archive holds at least one entry under certInfo/.
            if (certificateInfo.Any())
            {
                foreach (var kvp in certificateInfo)
                    destination.CreateEntry("certInfo/" + kvp.Key, kvp.Value);
            }
            else
            {
                destination.CreateEntry("certInfo/none", Array.Empty<byte>());
            }
        }
    }
}
