namespace ELREVIA.Installer.WPF.Properties;

/// <summary>The window program's fixed settings.</summary>
internal sealed class Settings
{
    public static Settings Default { get; } = new();

    /// <summary>How long the setup update check waits for the setup repositories.</summary>
    public int SetupRepositoryTimeoutMs => 30000;
}
