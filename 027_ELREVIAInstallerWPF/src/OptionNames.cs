/*
 * Option names, leading double dash included, that the commands pass to their Option constructors;
 * several commands share Location and PackageFilePath.
 */
namespace ELREVIA.Installer.WPF
{
    internal static class OptionNames
    {
        public const string Location = "--location";
        public const string Packages = "--packages";
        public const string PackagesFile = "--packageFile";
        public const string PackageFilePath = "--packageFilePath";
        public const string Channel = "--channel";
        public const string StartArgs = "--startArgs";
        public const string Perspective = "--perspective";
        public const string Project = "--project";
        internal const string NoUpdate = "--noupdate";
        internal const string ReRunAs = "--rerunAs";
    }
}
