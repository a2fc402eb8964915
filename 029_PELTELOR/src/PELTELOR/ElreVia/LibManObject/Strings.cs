/*
 * Returns the plug-in's texts by key from the embedded "PELTELOR.ElreVia.LibManObject.Strings"
 * resources, in the culture held by Culture.
 */
using System.Globalization;
using System.Resources;

namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>The texts of this plug-in (Strings.resx).</summary>
	internal class Strings
	{
		private static ResourceManager s_resourceManager;
		/// <summary>
		/// The manager is created on first access and reused afterwards.
		/// </summary>
		internal static ResourceManager ResourceManager => s_resourceManager ?? (s_resourceManager = new ResourceManager("PELTELOR.ElreVia.LibManObject.Strings", typeof(Strings).Assembly));
		/// <summary>
		/// While this is null, GetString uses the current UI culture.
		/// </summary>
		internal static CultureInfo Culture { get; set; }
		internal static string FolderDoesNotAppearToBeARepository => ResourceManager.GetString("FolderDoesNotAppearToBeARepository", Culture);
		internal static string LibraryAlreadyExists => ResourceManager.GetString("LibraryAlreadyExists", Culture);
		internal static string LibraryIsNotAnInterfaceLibraryAnyMore => ResourceManager.GetString("LibraryIsNotAnInterfaceLibraryAnyMore", Culture);
		internal static string MissingProjectInfo_Error => ResourceManager.GetString("MissingProjectInfo_Error", Culture);
	}
}
