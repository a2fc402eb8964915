/*
 * Supplies this plug-in's localized message texts, each read by key through one ResourceManager
 * created on first use, in Culture, or in the current UI culture when Culture is null.
 */
using System.Globalization;
using System.Resources;

namespace PELTELOR.ElreVia.GVLObject
{
	/// <summary>The texts of this plug-in (Strings.resx).</summary>
	internal class Strings
	{
		private static ResourceManager s_resourceManager;
		/// <summary>
		/// The base name and assembly are given explicitly, so lookups depend on the embedded
		/// resources carrying exactly that name.
		/// </summary>
		internal static ResourceManager ResourceManager => s_resourceManager ?? (s_resourceManager = new ResourceManager("PELTELOR.ElreVia.GVLObject.Strings", typeof(Strings).Assembly));
		internal static CultureInfo Culture { get; set; }
		internal static string AmbiguousPersistantVarsList => ResourceManager.GetString("AmbiguousPersistantVarsList", Culture);
		internal static string Error_LibrariesMayNotContainPersistentVarsObject => ResourceManager.GetString("Error_LibrariesMayNotContainPersistentVarsObject", Culture);
		internal static string UnsupportedTypeInDataType => ResourceManager.GetString("UnsupportedTypeInDataType", Culture);
		internal static string UnsupportedTypeInDataTypeDeclaration => ResourceManager.GetString("UnsupportedTypeInDataTypeDeclaration", Culture);
		internal static string UnsupportedTypeInList => ResourceManager.GetString("UnsupportedTypeInList", Culture);
	}
}
