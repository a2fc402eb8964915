/*
 * Short unit label strings, one each for component, package and info progress.
 */
namespace ELREVIA.Installer.WPF
{
    internal static class ProgressUnits
    {
        public const string UNIT_COMPONENT = @"CIC";
        public const string UNIT_PACKAGE = @"CIP";
        public const string UNIT_INFO = @"INFO";
    }
}
