using Deployment.Common;
using Deployment.Storage;
using System.IO.Compression;

namespace Deployment.Repository.Package.Internal
{
    /// <summary>
    /// Reads a metadata zip kept as a storage object, as a proxy repository stores it.
    /// </summary>
    internal class PackageStorageObjectHandler : PackageHandlerBase<StorageObjectContent>
    {
        public PackageStorageObjectHandler(IEnvironment environment)
            : base(environment)
        { }

        public override Metadata.CertificateInfo GetCertificateInfo(StorageObjectContent download)
        {
            using (ZipArchive archive = Unzip(download))
            {
                return PackageMetadataHandler.ReadCertificateInfo(archive);
            }
        }

        protected override ZipArchive Unzip(StorageObjectContent download)
        {
            // The storage object's owner disposes its stream.
            return new ZipArchive(download.Stream, ZipArchiveMode.Read, true);
        }

        protected override Exception CreateRepositoryException(string message, Exception innerException)
        {
            return new RepositoryMetadataException(message, innerException);
        }
    }
}
