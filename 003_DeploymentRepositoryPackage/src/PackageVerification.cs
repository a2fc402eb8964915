/*
 * Turns the signature data of a package archive into a combined flag value, and also returns the
 * signing certificate, the timestamp and the timestamp authority certificate.
 * SignatureVerificationInfo reads and checks the archive, while this code maps its results onto
 * flags and adds the self-signed check.
 */
using ELREVIA.AuthZipArchive;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;

namespace Deployment.Repository.Package
{
    [ExcludeFromCodeCoverage]
    public static class PackageVerification
    {
        public static SignatureVerificationStates VerifyPackageFile(Stream stream, out X509Certificate2 certificate, out DateTime tsaTimeStamp, out X509Certificate2 tsaCertificate)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // Reading may move the stream, so the finally block restores this position even when
            // reading throws, and callers can reuse the stream.
            var oldPos = stream.Position;

            try
            {
                using var input = new AuthZipArchive(stream, ZipArchiveMode.Read, true, null, true);

                var verificationInfo = new SignatureVerificationInfo(input);

                // The out values are set before the unsigned check, so an unsupported archive
                // returns null certificates and DateTime.MinValue, which are the defaults
                // SignatureVerificationInfo keeps.
                certificate = verificationInfo.Certificate;
                tsaTimeStamp = verificationInfo.Timestamp;
                tsaCertificate = verificationInfo.TSACertificate;

                if (!verificationInfo.SupportsVerification)
                {
                    return SignatureVerificationStates.Unsigned;
                }

                var state = SignatureVerificationStates.Signed;

                if (verificationInfo.IsVerified)
                {
                    state |= SignatureVerificationStates.Verified;
                }

                if (verificationInfo.IsExpired)
                {
                    state |= SignatureVerificationStates.Expired;
                }

                // Example: a verified package signed with an untrusted self-signed certificate
                // yields Signed | Verified | SelfSigned | Untrusted.
                if (SecurityManager.IsSelfSignedCertificate(certificate, out bool isTrusted))
                {
                    state |= SignatureVerificationStates.SelfSigned;

                    if (!isTrusted)
                    {
                        state |= SignatureVerificationStates.Untrusted;
                    }
                }

                return state;
            }
            finally
            {
                stream.Position = oldPos;
            }
        }
    }
}
