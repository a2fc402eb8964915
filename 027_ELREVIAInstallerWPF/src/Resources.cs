namespace ELREVIA.Installer.WPF;

/// <summary>Fixed texts that pages compare with or show as they are.</summary>
public static class Resources
{
    public const string CANCELLED = "Cancelled";
}
