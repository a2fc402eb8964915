/*
 * Gives the package manager's localized texts by resource name from the assembly's embedded
 * resources.
 */
using System.Globalization;
using System.Resources;

namespace PELTELOR.ElreVia.PackageManagement.Properties
{
    /// <summary>The texts of the package manager (Resources.resx).</summary>
    internal class Resources
    {
        private static ResourceManager s_resourceManager;
        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        internal static ResourceManager ResourceManager => s_resourceManager ?? (s_resourceManager = new ResourceManager("PELTELOR.ElreVia.PackageManagement.Properties.Resources", typeof(Resources).Assembly));
        /// <summary>
        /// While null, lookups use the current UI culture.
        /// </summary>
        internal static CultureInfo Culture { get; set; }
        /// <summary>
        /// Each text is looked up again on every access, so a change of Culture takes effect at
        /// once; a name missing from the resources gives null.
        /// </summary>
        internal static string GateWayPlcFolderError => ResourceManager.GetString("GateWayPlcFolderError", Culture);
        internal static string PackageAlreadyInstalledInNewerVersion => ResourceManager.GetString("PackageAlreadyInstalledInNewerVersion", Culture);
        internal static string PackageManagerOutOfDate => ResourceManager.GetString("PackageManagerOutOfDate", Culture);
    }
}
