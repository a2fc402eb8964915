using System.Security.Cryptography.X509Certificates;
using System.Windows.Media;

namespace ELREVIA.Installer.Models;

/// <summary>
/// The signatures of a package that the user accepted, shown in the verified colour. The signers
/// accepted without asking (Defaults) are the machine's and the user's trusted publishers.
/// </summary>
public sealed class AcceptedPackageSignature(string? productId, PackageSignatureData[] signatures)
{
    public static readonly Color VerifiedColor = Color.FromRgb(0x2e, 0x7d, 0x32);

    public string? ProductId { get; } = productId;
    public PackageSignatureData[] Signatures { get; } = signatures;
    public Color InfoColor => VerifiedColor;

    public static IEnumerable<DefaultSignature> Defaults =>
        new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser }.SelectMany(TrustedPublishers)
            .Select(c => new DefaultSignature(c, $"Verified: {c.GetNameInfo(X509NameType.SimpleName, false)}", VerifiedColor));

    private static IEnumerable<X509Certificate2> TrustedPublishers(StoreLocation location)
    {
        using var store = new X509Store(StoreName.TrustedPublisher, location);
        try
        {
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            return store.Certificates.ToList();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return [];
        }
    }

    /// <summary>A signer accepted by default, with the text and colour its packages are shown with; the default value matches nothing.</summary>
    public readonly struct DefaultSignature(X509Certificate2 certificate, string signatureInfo, Color infoColor)
    {
        public bool MatchesCertificateInformation(CertificateInformation information) =>
            certificate is not null && information.Leaf()?.Thumbprint == certificate.Thumbprint;

        /// <summary>The text and colour; both null for the default value.</summary>
        public void Deconstruct(out string? info, out Color? color)
        {
            info = certificate is null ? null : signatureInfo;
            color = certificate is null ? null : infoColor;
        }
    }
}
