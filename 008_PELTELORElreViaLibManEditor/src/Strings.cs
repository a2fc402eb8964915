/*
 * Gives typed access to this plug-in's localized texts. Each property looks up the resource that
 * has its own name, through one ResourceManager created on first use, in the culture held by
 * Culture.
 */
using System.Globalization;
using System.Resources;

namespace PELTELOR.ElreVia.LibManEditor
{
    /// <summary>The texts of this plug-in (Strings.resx).</summary>
    internal class Strings
    {
        /// <summary>
        /// Stays null until ResourceManager is first read, then keeps the created manager for every
        /// later lookup.
        /// </summary>
        private static ResourceManager s_resourceManager;
        /// <summary>
        /// The ResourceManager(Type) constructor takes the resource base name from the full name of
        /// Strings, so the embedded resources must carry that name.
        /// </summary>
        internal static ResourceManager ResourceManager => s_resourceManager ?? (s_resourceManager = new ResourceManager(typeof(Strings)));
        /// <summary>
        /// When this is null, ResourceManager.GetString uses the current UI culture.
        /// </summary>
        internal static CultureInfo Culture { get; set; }
        /// <summary>
        /// Returns null when the key is found neither in that culture nor in any of its fallbacks;
        /// every property below passes its own name as the key.
        /// </summary>
        private static string Get(string stKey) => ResourceManager.GetString(stKey, Culture);
        internal static string AddManagedLibrary_Name => Get("AddManagedLibrary_Name");
        internal static string AddManagedLibrary_Description => Get("AddManagedLibrary_Description");
        internal static string AddManagedLibraryWithoutPlaceholder_Name => Get("AddManagedLibraryWithoutPlaceholder_Name");
        internal static string AddManagedLibraryWithoutPlaceholder_Description => Get("AddManagedLibraryWithoutPlaceholder_Description");
        internal static string ExportLibraryCommand_Name => Get("ExportLibraryCommand_Name");
        internal static string ExportLibraryCommand_Description => Get("ExportLibraryCommand_Description");
        internal static string LibraryRepositoryCommand_Name => Get("LibraryRepositoryCommand_Name");
        internal static string LibraryRepositoryCommand_Description => Get("LibraryRepositoryCommand_Description");
        internal static string PlaceholdersCommandName => Get("PlaceholdersCommandName");
        internal static string PlaceholdersCommandDescription => Get("PlaceholdersCommandDescription");
        internal static string TrustCertificate_Name => Get("TrustCertificate_Name");
        internal static string TrustCertificate_Description => Get("TrustCertificate_Description");
        internal static string LibraryNotFound => Get("LibraryNotFound");
        internal static string NoCertificateStore => Get("NoCertificateStore");
        internal static string MissingArgumentValue => Get("MissingArgumentValue");
        internal static string UnknownArgument => Get("UnknownArgument");
    }
}
