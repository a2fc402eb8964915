using ELREVIA.Installer.Models;

using Deployment.Repository.Package;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Display row for one package signature; only StateDescription can change after construction.
/// </summary>
public sealed class CertificateDisplayResult(
    PackageSignature packageSignature, SignatureVerificationStates signatureVerificationStates, string stateDescription, string imageIndex, string toolTipText)
{
    public string ImageIndex { get; } = imageIndex;
    public string ToolTipText { get; } = toolTipText;
    public PackageSignature PackageSignature { get; } = packageSignature;
    public SignatureVerificationStates SignatureVerificationStates { get; } = signatureVerificationStates;
    public string StateDescription { get; set; } = stateDescription;
}
