namespace ELREVIA.Installer.Models;

/// <summary>A platform setups are made for (the installer serves Windows setups).</summary>
public sealed record Architecture(string Name)
{
    public static Architecture Windows { get; } = new(nameof(Windows));
}
