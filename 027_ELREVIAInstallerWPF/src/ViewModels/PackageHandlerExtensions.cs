/*
 * Adds helpers on the package handlers for reading a package's signature, metadata and HTML
 * resources. GetMetadataDownload reads the local package file into a RepositoryMetadataDownload.
 * The signature, licence and release-note helpers take that download as their input.
 * ExtractAndVerifyCertificates combines GetSignatureData with the certificate service: it verifies
 * the signing chain and, when that chain is flagged valid, the timestamping chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utilities;
using ELREVIA.Installer.WPF.Interfaces;

using ELREVIA.Installer.WPF.Services;

using Deployment.Repository;
using Deployment.Repository.Package;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public static class PackageHandlerExtensions
    {
        public static string GetLocalPackagePath(this ILocalPackageHandler localPackageHandler, AddOn addOn) =>
            localPackageHandler.GetLocalPackagePath(new PackageFile(addOn.Path));

        /// <summary>
        /// Throws InvalidDataException for a package with a signature error. So the
        /// GetSignatureData call below always takes its no-error branch and reads the signature
        /// data directly. Failures from the certificate service pass through unchanged.
        /// </summary>
        public static CertificateInformation ExtractAndVerifyCertificates(
            this IPackageHandler packageHandler,
            PackageInfo packageInfo,
            RepositoryMetadataDownload metadataDownload,
            ICertificateService certificateService)
        {
            if (packageInfo.SignatureError is not null)
                throw new InvalidDataException($"{packageInfo.Id} is not signed");

            IList<byte[]> certificateChain;
            IList<byte[]> timestampingCertificateChain;

            var signatureData = packageHandler.GetSignatureData(
                packageInfo,
                metadataDownload
                ) ?? throw new InvalidDataException($"Could not load signature data for {packageInfo.Id}");

            //Verify signing certificate chain
            certificateChain = signatureData.CertificateChain;
            // Checks the signed data against the signature using the signing chain.
            certificateService.VerifyCertificateChain(
                        data: signatureData.SignedData,
                        signature: signatureData.Signature,
                        certificateChain: certificateChain);

            //Verify the timestamping certificate chain
            if (signatureData.TimestampingCertificateChainIsValid)
            {
                timestampingCertificateChain = signatureData.TimestampingCertificateChain
                    ?? throw new InvalidDataException($"Timestamping certificate chain is valid, but no certificate chain data was found for {packageInfo.Id}");
                // The timestamp signs the package signature, so the signature bytes are the data
                // checked here.
                certificateService.VerifyCertificateChain(
                        data: signatureData.Signature,
                        signature: signatureData.TimestampingSignature,
                        certificateChain: timestampingCertificateChain);

                // Both chains are returned only when the timestamping chain was flagged valid and
                // has been verified; otherwise the result holds the signing chain alone.
                return new CertificateInformation(
                    certificateChain: certificateChain,
                    timestampingCertificateChain: timestampingCertificateChain);
            }
            else
            {
                return new CertificateInformation(certificateChain: certificateChain);
            }
        }

        /// <summary>
        /// There are three outcomes. With no signature error, the result is whatever
        /// ReadSignatureData reads. An error on an unsigned package gives null. An error on a
        /// signed package gives empty signature data, not null.
        /// </summary>
        public static PackageSignatureData? GetSignatureData(this IPackageHandler packageHandler, PackageInfo package, RepositoryMetadataDownload metadataDownload)
        {
            //Package has no errors, but is RSA signed
            if (package.SignatureError == null)
            {
                //Check for valid signature data
                return packageHandler.ReadSignatureData(metadataDownload);
            }
            //Package has errors
            else
            {
                //If the package is RSA signed, call has valid signature which returns the respective signature chain, still plus the errors
                return packageHandler.IsUnsigned(metadataDownload) ? null : new();
            }
        }

        /// <summary>
        /// The package's local file, read into a download held in the repository's file system.
        /// </summary>
        public static async Task<RepositoryMetadataDownload> GetMetadataDownload(this ILocalPackageHandler packageHandler, PackageInfo package,  IPackageRepository packageRepository)
        {
            var packageFile = packageHandler.GetLocalPackagePath(package);
            // await using keeps the file open until the download has been built from it and then
            // closes it. Because of ConfigureAwait(false), that closing need not happen on the UI
            // thread.
            await using var stream = File.OpenRead(packageFile);
            return await RepositoryMetadataDownload.CreateFromStreamAsync(stream, null, packageRepository.Environment.FileSystem, new Deployment.Repository.Internal.AsyncContext(null, default)).ConfigureAwait(false);
        }

        public static string GetLicenseAgreementHtml(this IPackageHandler packageHandler, RepositoryMetadataDownload metadataDownload) =>
            packageHandler.GetLicenseAgreementHtml(new PackageFile(metadataDownload));

        public static string? ExtractReleaseNotes(this IPackageHandler packageHandler, RepositoryMetadataDownload metadataDownload)
        {
            // Disposing the archive at the end also disposes the stream opened from the download.
            using var zip = new ZipArchive(metadataDownload.OpenStream(), ZipArchiveMode.Read);
            // Matches the entry's file name, ignoring folders and case, so
            // docs/en-Release-Notes.HTML qualifies. The first match in archive order is used; no
            // match gives null.
            var notes = zip.Entries.FirstOrDefault(e => e.Name.EndsWith("release-notes.html", StringComparison.OrdinalIgnoreCase));
            if (notes is null)
                return null;

            return packageHandler.ExtractResourceHtmlById(new PackageFile(metadataDownload),  notes.Name);
        }


        /// <summary>
        /// If there is a release note file available on the update server, return the url of the location.
        /// </summary>
        public static string? GetTeaserNotesUri(this IPackageHandler packageHandler, ArtifactId<PackageKey, Deployment.Repository.Versioning.SemanticVersion> id)
        {
            // Returns the URI as text, or null when the handler finds no teaser location.
            var releaseNotePath = packageHandler.GetTeaserHtmlUri(id);
            if (releaseNotePath is not null)
            {
                return releaseNotePath.Uri.ToString();
            }

            return null;
        }

        public static string ExtractThirdPartyLicensesHtml(this IPackageHandler packageHandler, RepositoryMetadataDownload metadataDownload) =>
            packageHandler.ExtractResourceHtmlById(new PackageFile(metadataDownload),PackageData.ThirdPartyLicenses.ResourceId);
    }
}
