/*
 * Texts for the add-on manager, grouped by the part they belong to; the default channel name and
 * the user's folder URI are computed on each read rather than stored.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.Properties;

/// <summary>The add-on manager's texts.</summary>
internal static class Installer_Strings
{
    public static class Channel
    {
        public const string NoChannelMessage = "There is no add-on channel available. Ask your administrator to configure one.";
        public const string NoChannelEnabledMessage = "There is no add-on channel activated. Ask your administrator to activate one.";
        /// <summary>The user's own add-on channel: a package folder beside the installer's settings.</summary>
        public static string BelbemexUri => new Uri(System.IO.Path.Combine(SettingsProvider.Folder, "AddOns") + System.IO.Path.DirectorySeparatorChar).AbsoluteUri;
        public static string DefaultChannelName => PackageRepository.OnlineChannel;
    }

    public static class Local_Repository
    {
        public const string Caption = "Local Repository";
        /// <summary>
        /// Packages A 1.0 and B 2.1 give "Installed from the file: A 1.0, B 2.1"; an empty sequence
        /// leaves nothing after the colon.
        /// </summary>
        public static string SuccessfullyLoadedPackages(IEnumerable<PackageInfo> packages) => $"Installed from the file: {string.Join(", ", packages.Select(p => $"{p.Name} {p.Version}"))}";
    }
}
