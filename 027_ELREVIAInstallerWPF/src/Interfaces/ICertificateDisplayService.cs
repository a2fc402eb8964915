using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// Defines the interface to a non-UI service which is capable of retrieving texts and UI colors for a standardized graphical representation
    /// of certificate properties
    /// </summary>
    public interface ICertificateDisplayService
    {
        /// <summary>
        /// Returns a display result item containing the information on text resources and UI colors
        /// </summary>
        /// <param name="certificateInformation">Certificate properties like expiration date and signee hash</param>
        /// <returns>Display result</returns>
        CertificateDisplayResult GetDisplayResult(CertificateInformation certificateInformation);

        /// <summary>
        /// Returns a display result item containing the information on text resources and UI colors
        /// </summary>
        /// <param name="acceptedSignature">Accepted signature process result in which the certificate has been used</param>
        /// <returns>Display result</returns>
        CertificateDisplayResult GetDisplayResult(AcceptedPackageSignature? acceptedSignature);

        /// <summary>
        /// Gets the resource for the signature verified texts (text is equal for verified and short variant).
        /// </summary>
        string VerifiedPackageSignature { get; }

        /// <summary>
        /// Gets the resource for the signature not existing text (not existing when the Package is not signed).
        /// </summary>
        string NotExistingPackageSignature { get; }

        /// <summary>
        /// Gets the resource for the signature unverified texts (text is equal for unverified and short variant).
        /// </summary>
        string UnverifiedPackageSignature { get; }
    }
}
