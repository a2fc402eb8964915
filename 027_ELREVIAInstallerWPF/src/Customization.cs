/*
 * Forwards the installer's elevation and closing queries to one replaceable customization, which
 * is a DefaultCustomization until Current is set.
 */
using ELREVIA.Installer.Customization;

namespace ELREVIA.Installer.WPF;

/// <summary>The customization the application runs with (set at startup from DI).</summary>
public static class Customization
{
    public static ICustomization Current { get; set; } = new DefaultCustomization();
    /// <summary>
    /// Each member reads Current anew, so a replacement takes effect on the next call.
    /// </summary>
    public static bool IsAdministrationRequired => Current.IsAdministrationRequired;
    public static Task SetElevationAsync() => Current.SetElevationAsync();
    public static Task ResetElevationAsync() => Current.ResetElevationAsync();
    public static Task<bool> OnClosingQueryAsync() => Current.OnClosingQueryAsync();
}
