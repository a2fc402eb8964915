using Deployment.Repository.Package.Metadata;
using ELREVIA.AuthZipArchive;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Deployment.Repository.Package
{
    public static class CertificateExtractor
    {
        /// <summary>
        /// The signing and TSA certificates (DER) and the timestamp (UTF-8, round-trip format) of a
        /// signed package, without verifying it; null for an unsigned package.
        /// </summary>
        public static CertificateInfo ExtractCertificate(Stream stream)
        {
            using var archive = new AuthZipArchive(stream, ZipArchiveMode.Read, true, null, false);
            if (!archive.SupportsVerification)
                return null;

            return new CertificateInfo
            {
                Certificate = archive.Certificate?.RawData,
                TsaCertificate = archive.TSACertificate?.RawData,
                TsaTimestamp = archive.TSACertificate is null ? null : Encoding.UTF8.GetBytes(archive.Timestamp.ToString("o", CultureInfo.InvariantCulture))
            };
        }
    }
}
