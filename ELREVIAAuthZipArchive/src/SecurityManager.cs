using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.AuthZipArchive;

public static class X509UseCase
{
    public const string KeyUsageCodeSigningFlagName = "CodeSigning";
}

/// <summary>
/// Certificate checks against the machine's trust stores (revocation is not checked).
/// </summary>
public static class SecurityManager
{
    /// <summary>
    /// Throws when the first certificate's chain, with the others as intermediates, is not valid at
    /// the given time or not for the use case; a self-signed certificate's own trust is left to
    /// <see cref="IsSelfSignedCertificate"/>.
    /// </summary>
    public static void ValidateCertificates(string useCase, X509Certificate2Collection certificates, DateTime verificationTime)
    {
        // RFC 5280 validity includes notAfter itself, which the platform chain counts as expired.
        using var chain = CreateChain(verificationTime.AddSeconds(-1));
        chain.ChainPolicy.ExtraStore.AddRange(certificates);
        if (useCase == X509UseCase.KeyUsageCodeSigningFlagName)
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
        if (IsSelfSigned(certificates[0]))
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        if (!chain.Build(certificates[0]))
            throw new CryptographicException("Certificate validation failed: " + string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
    }

    public static bool IsSelfSignedCertificate(X509Certificate2 certificate, out bool isTrusted)
    {
        isTrusted = false;
        if (certificate is null || !IsSelfSigned(certificate)) return false;
        using var chain = CreateChain(DateTime.Now);
        isTrusted = chain.Build(certificate);
        return true;
    }

    public static bool IsUntrustedSelfSignedCertificate(X509Certificate2 certificate) =>
        IsSelfSignedCertificate(certificate, out bool isTrusted) && !isTrusted;

    private static bool IsSelfSigned(X509Certificate2 certificate) => certificate.SubjectName.RawData.SequenceEqual(certificate.IssuerName.RawData);

    private static X509Chain CreateChain(DateTime verificationTime)
    {
        var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = verificationTime;
        return chain;
    }
}
