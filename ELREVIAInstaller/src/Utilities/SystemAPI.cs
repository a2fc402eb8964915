using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Utilities;

/// <summary>Reading the installer's own installation name and version from settings texts.</summary>
public static class SystemAPI
{
    /// <summary>An installation name "PRODUCT NAME GENERATION VARIANT" (as a setup key is written) as the setup key it names.</summary>
    public static class EqualElreviaSetup
    {
        public static SetupKey? TryParse(string? name)
        {
            var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length < 3 ? null : new SetupKey(parts[^1], parts[^2], string.Join(" ", parts[..^2]));
        }
    }

    /// <summary>A version text ("major.minor[.build[.revision]]"); null when it is none.</summary>
    public static class VersionChecked
    {
        public static Version? TryParse(string? version) => Version.TryParse(version, out var v) ? v : null;
    }
}
