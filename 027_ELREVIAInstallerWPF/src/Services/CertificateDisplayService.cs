/*
 * Chooses the status text and color shown for a package signature. The certificate overload starts
 * from the unverified text and color. It switches to the "does not exist" text for invalid
 * certificate information, or to the text and color of the first entry in
 * AcceptedPackageSignature.Defaults that matches. The second overload reports verified or
 * unverified from an already chosen accepted signature.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces;
using System.Linq;
using System.Windows.Media;

namespace ELREVIA.Installer.WPF.Services;

public sealed class CertificateDisplayService : ICertificateDisplayService
{
#pragma warning disable CA1822 // Mark members as static
    public string VerifiedPackageSignature { get; } = "Verified!";
    public string NotExistingPackageSignature { get; } = "Does not exist!";
    public string UnverifiedPackageSignature { get; } = "Not yet verified!";
#pragma warning restore CA1822 // Mark members as static
    public CertificateDisplayResult GetDisplayResult(
        CertificateInformation certificateInformation)
    {
        CertificateDisplayResult result = new(UnverifiedPackageSignature,
            (Color)ColorConverter.ConvertFromString("#adac1c"));
        // Invalid certificate information takes priority: no lookup in the accepted defaults
        // happens.
        if (!CertificateInformation.IsValid(certificateInformation)) return result with
        {
            SignatureInfo = NotExistingPackageSignature,
            InfoColor = (Color)ColorConverter.ConvertFromString("#823138"),
        };

        var (info, color) = AcceptedPackageSignature.Defaults
            .FirstOrDefault(defaultCert => defaultCert.MatchesCertificateInformation(certificateInformation));

        // If either deconstructed part is null, the unverified default built above is returned
        // unchanged.
        if (info == null || color == null)
            return result;
        return result with { SignatureInfo = info, InfoColor = color.GetValueOrDefault() };
    }
    /// <summary>
    /// A non-null signature always yields the verified text, with that signature's own color.
    /// </summary>
    public CertificateDisplayResult GetDisplayResult(
        AcceptedPackageSignature? acceptedSignature)
    => acceptedSignature is { } accepted ? new(VerifiedPackageSignature, accepted.InfoColor)
        : new(UnverifiedPackageSignature, (Color)ColorConverter.ConvertFromString("#adac1c"));
}
