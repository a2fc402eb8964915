using System.Windows.Media;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Display row for one package signature: its text and colour; only StateDescription can change after construction.
/// </summary>
public sealed record CertificateDisplayResult(string SignatureInfo, Color InfoColor)
{
    private string? _stateDescription;

    public string StateDescription { get => _stateDescription ?? SignatureInfo; set => _stateDescription = value; }
    public string SignatureToolTip => SignatureInfo;
    public string Icon { get; } = Properties.Resources.ic_signing_status_unknown;
}
