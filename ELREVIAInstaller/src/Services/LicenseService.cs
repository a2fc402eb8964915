namespace ELREVIA.Installer.Services;

/// <summary>
/// The licence state the installer goes by. No licence source (dongle, licence server) can be read by this
/// engine, so it cannot confirm a licence and reports a show stopper: nothing is unlocked without a check.
/// </summary>
public sealed class LicenseService
{
    /// <summary>A licence problem that stops the installation.</summary>
    public bool HasShowStopper() => true;
}
