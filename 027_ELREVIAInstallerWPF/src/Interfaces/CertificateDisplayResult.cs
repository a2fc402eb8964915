using System.Windows.Media;

using Deployment.Repository.Package;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Display row for one package signature: its text and colour; only StateDescription can change after construction.
/// </summary>
public sealed record CertificateDisplayResult(string SignatureInfo, Color InfoColor)
{
    private string? _stateDescription;

    public string ImageIndex { get; init; } = Properties.Resources.ic_signing_status_unknown;
    public string ToolTipText => SignatureInfo;
    public SignatureVerificationStates SignatureVerificationStates { get; init; }
    public string StateDescription { get => _stateDescription ?? SignatureInfo; set => _stateDescription = value; }
    public string SignatureToolTip => ToolTipText;
    public string Icon => ImageIndex;
}
