/*
 * Command-line verb names that the command classes pass to their base constructor as the name to
 * match.
 */
namespace ELREVIA.Installer.WPF
{
    internal static class CommandNames
    {
        public const string InstallPackages = "installPackages";
        public const string ViewInstallation = "view";
        public const string InstallPackageFile = "installPackageFile";
        public const string OpenProject = "open";
        public const string Execute = "exe";
    }
}
