/*
 * Reads certificate data from a metadata download by opening the download's stream as a zip
 * archive. ReadCertificateInfo is shared with PackageStorageObjectHandler, which reads the same
 * layout from a storage object. CreateRepositoryException gives the base class
 * RepositoryMetadataException as the exception type for this kind of download.
 */
using Deployment.Common;
using System.IO.Compression;

namespace Deployment.Repository.Package.Internal
{
    /// <summary>
    /// Reads a metadata download: the zip that the full package analysis writes (manifest, icon,
    /// licences, release notes, tags and certInfo/).
    /// </summary>
    internal class PackageMetadataHandler : PackageHandlerBase<RepositoryMetadataDownload>
    {
        public PackageMetadataHandler(IEnvironment environment)
            : base(environment)
        { }

        public override Metadata.CertificateInfo GetCertificateInfo(RepositoryMetadataDownload download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                return ReadCertificateInfo(archive);
            }
        }

        /// <summary>
        /// Null when the analysis found no certificate ("certInfo/none").
        /// </summary>
        internal static Metadata.CertificateInfo ReadCertificateInfo(ZipArchive archive)
        {
            byte[] Read(string name)
            {
                ZipArchiveEntry entry = archive.SafeGetEntry("certInfo/" + name);
                // A missing entry gives null rather than an exception, so each part of the result
                // is optional.
                if (entry == null) return null;
                using Stream s = entry.Open();
                // The bytes are copied into memory so that they outlive the entry stream and the
                // archive, both of which are disposed.
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }

            byte[] certificate = Read("certificate");
            // The certificate entry decides the result: without it the whole result is null, even
            // when timestamp entries exist. With it, the timestamp and the TSA certificate may
            // each still be null.
            return certificate == null ? null : new Metadata.CertificateInfo { Certificate = certificate, TsaTimestamp = Read("tsaTimestamp"), TsaCertificate = Read("tsaCertificate") };
        }

        protected override ZipArchive Unzip(RepositoryMetadataDownload download)
        {
            // With leaveOpen set to false, disposing the archive in GetCertificateInfo also
            // disposes the download's stream.
            return new ZipArchive(download.OpenStream(), ZipArchiveMode.Read, false);
        }

        protected override Exception CreateRepositoryException(string message, Exception innerException)
        {
            return new RepositoryMetadataException(message, innerException);
        }
    }
}
