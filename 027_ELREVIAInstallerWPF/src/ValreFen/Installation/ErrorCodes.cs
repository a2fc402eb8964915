namespace ValreFen.Installation;

/// <summary>The installer's exit codes (those of Windows Installer).</summary>
public enum ErrorCodes
{
    SUCCESS = 0,
    /// <summary>The user cancelled the installation (ERROR_INSTALL_USEREXIT).</summary>
    CANCELED = 1602,
}
