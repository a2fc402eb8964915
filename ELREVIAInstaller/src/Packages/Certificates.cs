using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ELREVIA.AuthZipArchive;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// A package's signature as read from its archive: the signed data (the digest list of its entries),
    /// the CMS signature with the signer's certificate chain, and the timestamp token over the signature.
    /// </summary>
    public sealed class PackageSignatureData
    {
        public PackageSignatureData() { }
        public PackageSignatureData(string? filename, string? subject) { Filename = filename; Subject = subject; }

        /// <summary>The signed package file and the signer's subject.</summary>
        public string? Filename { get; init; }
        public string? Subject { get; init; }
        public IList<byte[]> CertificateChain { get; init; } = [];
        public byte[] SignedData { get; init; } = [];
        public byte[] Signature { get; init; } = [];
        public bool TimestampingCertificateChainIsValid { get; init; }
        public IList<byte[]>? TimestampingCertificateChain { get; init; }
        public byte[] TimestampingSignature { get; init; } = [];
    }

    /// <summary>The verified certificate chains of a package: signer first, then its issuers.</summary>
    public sealed class CertificateInformation(IList<byte[]> certificateChain, IList<byte[]>? timestampingCertificateChain = null)
    {
        public IList<byte[]> CertificateChain { get; } = certificateChain;
        public IList<byte[]>? TimestampingCertificateChain { get; } = timestampingCertificateChain;
        public X509Certificate2? Leaf() => CertificateChain.Count == 0 ? null : X509CertificateLoader.LoadCertificate(CertificateChain[0]);

        /// <summary>A chain with a signer that is valid now, or was valid when a verified timestamp was made.</summary>
        public static bool IsValid(CertificateInformation? information) =>
            information?.Leaf() is { } leaf && (information.TimestampingCertificateChain is { Count: > 0 } || leaf.NotBefore <= DateTime.Now && DateTime.Now <= leaf.NotAfter);
    }
}

namespace ELREVIA.Installer.Services
{
    using ELREVIA.Installer.Models;

    public interface ICertificateService
    {
        /// <summary>Throws a CryptographicException unless <paramref name="signature"/> (a CMS signature over
        /// <paramref name="data"/>, or a timestamp token over the CMS signature <paramref name="data"/>) is made by the
        /// first certificate of the chain and the chain is valid.</summary>
        void VerifyCertificateChain(byte[] data, byte[] signature, IList<byte[]> certificateChain);
        /// <summary>The signatures of a package file (none when it is unsigned).</summary>
        IReadOnlyList<PackageSignatureData> ReadSignatures(string file);
        /// <summary>The certificate chains of the signatures that verify; the others are left out.</summary>
        IEnumerable<CertificateInformation> GetCertificateChains(IEnumerable<PackageSignatureData> signatures);
    }

    public sealed class CertificateService : ICertificateService
    {
        public void VerifyCertificateChain(byte[] data, byte[] signature, IList<byte[]> certificateChain)
        {
            if (certificateChain.Count == 0 || signature.Length == 0 || data.Length == 0)
                throw new CryptographicException("The signature, its data or its certificate chain is missing.");
            var certificates = new X509Certificate2Collection(certificateChain.Select(c => X509CertificateLoader.LoadCertificate(c)).ToArray());
            X509Certificate2? signer;
            var useCase = X509UseCase.KeyUsageCodeSigningFlagName;
            var time = DateTime.Now;
            if (Rfc3161TimestampToken.TryDecode(signature, out var token, out _))
            {
                var cms = new SignedCms();
                cms.Decode(data);
                if (!token.VerifySignatureForSignerInfo(cms.SignerInfos[0], out signer, certificates))
                    throw new CryptographicException("The timestamp does not belong to the package signature.");
                useCase = "Timestamping";
                time = token.TokenInfo.Timestamp.LocalDateTime;
            }
            else
            {
                var cms = new SignedCms(new ContentInfo(data), detached: true);
                cms.Decode(signature);
                cms.CheckSignature(certificates, verifySignatureOnly: true);
                var signerInfo = cms.SignerInfos[0];
                signer = signerInfo.Certificate;
                // A signature with a valid timestamp is judged at the time it was made.
                foreach (var attribute in signerInfo.UnsignedAttributes)
                    if (attribute.Oid.Value == "1.2.840.113549.1.9.16.2.14" && Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var t, out _)
                        && t.VerifySignatureForSignerInfo(signerInfo, out _))
                        time = t.TokenInfo.Timestamp.LocalDateTime;
            }
            if (signer is null || !certificates[0].RawData.AsSpan().SequenceEqual(signer.RawData))
                throw new CryptographicException("The signature was not made by the first certificate of the chain.");
            SecurityManager.ValidateCertificates(useCase, certificates, time);
        }

        public IReadOnlyList<PackageSignatureData> ReadSignatures(string file)
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(file);
            return PackageArchiveHandler.ReadSignatureData(zip, Path.GetFileName(file)) is { } signature ? [signature] : [];
        }

        public IEnumerable<CertificateInformation> GetCertificateChains(IEnumerable<PackageSignatureData> signatures)
        {
            foreach (var signature in signatures)
            {
                CertificateInformation information;
                try
                {
                    VerifyCertificateChain(signature.SignedData, signature.Signature, signature.CertificateChain);
                    if (signature.TimestampingCertificateChainIsValid && signature.TimestampingCertificateChain is { } timestamping)
                    {
                        VerifyCertificateChain(signature.Signature, signature.TimestampingSignature, timestamping);
                        information = new CertificateInformation(signature.CertificateChain, timestamping);
                    }
                    else information = new CertificateInformation(signature.CertificateChain);
                }
                catch (CryptographicException)
                {
                    continue;
                }
                yield return information;
            }
        }
    }

    public static class DateTimeExtension
    {
        /// <summary>The signing time of a certificate: its validity start (UTC); null for unreadable data.</summary>
        public static DateTime? GetSigningCertificateTimeUtc(byte[] rawData)
        {
            try { return X509CertificateLoader.LoadCertificate(rawData).NotBefore.ToUniversalTime(); }
            catch (CryptographicException) { return null; }
        }
    }
}

namespace ELREVIA.Installer.Specialized.VisualStudio
{
    /// <summary>A result that holds a value; other outcomes are not Success.</summary>
    public record Result<T>;
    public sealed record Success<T>(T Value) : Result<T>;
    public sealed record Failure<T>(string Error) : Result<T>;

    public static class CertificateExtensions
    {
        /// <summary>The certificate's subject as shown to the user (its common name, else the whole subject).</summary>
        public static Result<string> GetSignableContent(this X509Certificate2 certificate)
        {
            var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return !string.IsNullOrEmpty(name) ? new Success<string>(name)
                : !string.IsNullOrEmpty(certificate.Subject) ? new Success<string>(certificate.Subject) : new Failure<string>("The certificate has no subject.");
        }
    }
}
