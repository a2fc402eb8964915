/*
 * Opens a content download as a zip archive, copies the first entry whose name ends in ".package"
 * into a temporary stream, and hands that inner package to the shared query logic in the base
 * class. Unzip and GetCertificateInfo both go through OpenPackage, so every base-class query
 * unpacks the outer archive again. Archive format errors surface as RepositoryContentException.
 */
using Deployment.Common;
using Deployment.Repository.Package.Content;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Deployment.Repository.Package.Internal
{
    internal class PackageContentHandler : PackageHandlerBase<RepositoryContentDownload>
    {
        public PackageContentHandler(IEnvironment environment)
            : base(environment)
        { }

        public OpenPackageResult OpenPackage(RepositoryContentDownload download)
        {
            if (download == null)
            {
                throw new ArgumentNullException(nameof(download));
            }

            try
            {
                // The outer archive is disposed when this block ends, so the package entry must be
                // copied out before returning; leaveOpen true keeps the download's own stream open
                // when that happens.
                using (ZipArchive archive = new ZipArchive(download.OpenStream(), ZipArchiveMode.Read, true))
                {
                    // We assume that the first entry ending with ".package" is the package.
                    ZipArchiveEntry packageEntry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".package"));

                    if (packageEntry == null)
                    {
                        throw CreateRepositoryException("Invalid content download archive (no package found).", null);
                    }

                    TemporaryStream stream = new TemporaryStream(_environment.FileSystem, 1048576, true);
                    using (Stream packageEntryStream = packageEntry.Open())
                    {
                        packageEntryStream.CopyTo(stream);
                    }
                    // Rewinding after the copy lets the consumer read the package from its first
                    // byte.
                    stream.Position = 0;

                    return new OpenPackageResult(stream, packageEntry.Name);
                }
            }
            catch (InvalidDataException ide)
            {
                // ZipArchive reports a corrupt or non-zip stream as InvalidDataException; it is
                // rewrapped so callers see the repository exception type.
                throw CreateRepositoryException("Invalid content download archive.", ide);
            }
        }

        public override Metadata.CertificateInfo GetCertificateInfo(RepositoryContentDownload download)
        {
            using (OpenPackageResult result = OpenPackage(download))
            {
                return CertificateExtractor.ExtractCertificate(result.Stream);
            }
        }

        protected override ZipArchive Unzip(RepositoryContentDownload download)
        {
            // leaveOpen false makes the returned archive own the package stream, so disposing the
            // archive also disposes that stream.
            return new ZipArchive(OpenPackage(download).Stream, ZipArchiveMode.Read, false);
        }

        protected override Exception CreateRepositoryException(string message, Exception innerException)
        {
            return new RepositoryContentException(message, innerException);
        }
    }
}
