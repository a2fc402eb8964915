/*
 * Fixed English strings for progress task names, units and two category labels. The category
 * labels name the project and additional-files extraction scopes in Common.
 */
namespace PELTELOR.ElreVia.ProjectArchive.Properties
{
	internal static class Resources
	{
		internal static string CreateArchiveFileTask => "Creating project archive";
		internal static string CreateArchiveFileUnit => "items";
		internal static string ExtractArchiveFileTask => "Extracting project archive";
		internal static string ExtractArchiveFileUnit => "items";
		internal static string ProjectCategoryName => "Project";
		internal static string AdditionalFilesCategoryName => "Additional Files";
	}
}
