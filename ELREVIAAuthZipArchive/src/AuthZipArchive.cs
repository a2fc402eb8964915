using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ELREVIA.AuthZipArchive;

/// <summary>
/// A zip archive that may carry a signature: the entry <see cref="SignatureEntryName"/> holds a
/// detached CMS signature over the digest list of all other entries (one line
/// "sha256-hex entry-name\n" per entry, ordered by name, ordinal), optionally with an RFC 3161
/// timestamp token as unsigned attribute of the signer.
/// </summary>
public class AuthZipArchive : ZipArchive
{
    public const string SignatureEntryName = "__signature.p7s";

    public AuthZipArchive(Stream stream, ZipArchiveMode mode, bool leaveOpen, Encoding? entryNameEncoding, bool verify)
        : base(stream, mode, leaveOpen, entryNameEncoding)
    {
        if (mode == ZipArchiveMode.Create || GetEntry(SignatureEntryName) is not { } signatureEntry) return;

        SupportsVerification = true;
        using var signatureStream = new MemoryStream();
        using (var s = signatureEntry.Open()) s.CopyTo(signatureStream);

        var cms = new SignedCms(new ContentInfo(CreateDigestList(this)), detached: true);
        cms.Decode(signatureStream.ToArray());
        var signer = cms.SignerInfos[0];
        Certificate = signer.Certificate;
        var state = AuthZipArchiveVerificationStates.None;

        foreach (var attribute in signer.UnsignedAttributes)
        {
            if (attribute.Oid.Value != "1.2.840.113549.1.9.16.2.14") continue;
            if (Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var token, out _)
                && token.VerifySignatureForSignerInfo(signer, out var tsaCertificate))
            {
                TSACertificate = tsaCertificate;
                Timestamp = token.TokenInfo.Timestamp.UtcDateTime;
                state |= AuthZipArchiveVerificationStates.Download;
            }
        }

        if (verify)
        {
            try
            {
                cms.CheckSignature(verifySignatureOnly: true);
                IsVerified = true;
                if (Certificate!.NotAfter < DateTime.Now) state |= AuthZipArchiveVerificationStates.ExpiredTrustedCertificateChain;
            }
            catch (CryptographicException)
            {
                IsVerified = false;
            }
        }

        VerificationState = new AuthZipArchiveVerificationState(state);
    }

    public bool SupportsVerification { get; }

    /// <summary>
    /// The signature matches the entries as they are; trust in the certificate is not part of it.
    /// </summary>
    public bool IsVerified { get; }

    public AuthZipArchiveVerificationState? VerificationState { get; }

    public X509Certificate2? Certificate { get; }

    public X509Certificate2? TSACertificate { get; }

    public DateTime Timestamp { get; } = DateTime.MinValue;

    /// <summary>
    /// The signed content of an archive: its entries' SHA-256 digests and names.
    /// </summary>
    public static byte[] CreateDigestList(ZipArchive archive)
    {
        var text = new StringBuilder();
        foreach (var entry in archive.Entries.Where(e => e.FullName != SignatureEntryName).OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            using var s = entry.Open();
            text.Append(Convert.ToHexString(SHA256.HashData(s))).Append(' ').Append(entry.FullName).Append('\n');
        }
        return Encoding.UTF8.GetBytes(text.ToString());
    }
}
