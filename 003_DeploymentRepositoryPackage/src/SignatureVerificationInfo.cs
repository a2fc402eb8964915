using ELREVIA.AuthZipArchive;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Deployment.Repository.Package
{
    /// <summary>
    /// A wrapper class for signature verification information.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class SignatureVerificationInfo
    {
        /// <summary>
        /// Gets a value indicating whether verification is supported.
        /// </summary>
        internal bool SupportsVerification { get; }

        /// <summary>
        /// Gets a value indicating whether the package has been verified.
        /// </summary>
        internal bool IsVerified { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the code signing certificate has expired.
        /// </summary>
        internal bool IsExpired { get; set; }

        /// <summary>
        /// Gets the code signing certificate.
        /// </summary>
        internal X509Certificate2 Certificate { get; }

        /// <summary>
        /// Gets a value indicating whether timestamping is supported.
        /// </summary>
        internal bool SupportsTimestamping { get; }

        /// <summary>
        /// Gets the TSA certificate.
        /// </summary>
        internal X509Certificate2 TSACertificate { get; }

        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        internal DateTime Timestamp { get; } = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignatureVerificationInfo"/> class.
        /// </summary>
        public SignatureVerificationInfo(AuthZipArchive zipArchive)
        {
            // Set the expired flag if a certificate is self-signed and its period of validity has expired.
            IsExpired = false;

            // With no verification support every property keeps its default: not verified, not
            // expired, null certificates, Timestamp MinValue.
            if (zipArchive.SupportsVerification)
            {
                SupportsVerification = zipArchive.SupportsVerification;
                Certificate = zipArchive.Certificate;
                TSACertificate = zipArchive.TSACertificate;
                Timestamp = zipArchive.Timestamp;

                var state = zipArchive.VerificationState;
                // The Download flag of the archive state is taken as the sign that timestamping is
                // supported.
                if (state is not null && (int)(state.State & AuthZipArchiveVerificationStates.Download) != 0)
                {
                    SupportsTimestamping = true;
                }

                // Any failure from certificate validation or reading the verification state leaves
                // IsVerified false instead of propagating.
                try
                {
                    var certificates = new X509Certificate2Collection(zipArchive.Certificate);
                    // The chain is validated for code signing as of the certificate's own
                    // NotAfter.
                    SecurityManager.ValidateCertificates(X509UseCase.KeyUsageCodeSigningFlagName, certificates, certificates[0].NotAfter);
                    IsVerified = zipArchive.IsVerified;

                    if (IsVerified)
                    {
                        state = zipArchive.VerificationState;
                        if ((int)(state.State & AuthZipArchiveVerificationStates.ExpiredTrustedCertificateChain) != 0)
                        {
                            IsExpired = true;
                        }

                        // The validity period is only checked here when no expiry was already
                        // found and the TSA certificate is untrusted self-signed.
                        if (!IsExpired && SupportsTimestamping && SecurityManager.IsUntrustedSelfSignedCertificate(zipArchive.TSACertificate))
                        {
                            // Signed with untrusted self-signed certificate and timestamped?
                            if (DateTime.Now < Certificate.NotBefore || DateTime.Now > Certificate.NotAfter)
                            {
                                IsExpired = true;
                            }
                        }
                    }
                }
                catch
                {
                    IsVerified = false;
                }
            }
        }
        /// <summary>
        /// Determines whether or not a certificate is self-signed (or is a root CA certificate)
        /// </summary>
        /// <param name="cert">X509-certificate</param>
        /// <returns>true, if the given certificate is self-signed or is a root CA certificate, false otherwise</returns>
        public static bool IsSelfSigned(X509Certificate2 cert)
        {
            // A null certificate counts as not self-signed.
            if (cert is null)
                return false;

            if (cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData))
                return true;

            // If subject and issuer differ, a chain shorter than two elements still counts as
            // self-signed or root.
            var chain = new X509Chain();
            chain.Build(cert);
            return chain.ChainElements.Count < 2;
        }
    }
}
