/*
 * Fixed English message texts for the import errors, the one import warning and the export error,
 * plus a library manager name; each property returns its literal on every read.
 */
namespace PELTELOR.ElreVia.PLCopenXML.Properties
{
	internal static class Resources
	{
		/// <summary>
		/// Only ImportError_ParentRefused has a placeholder; all other texts are used as they are.
		/// </summary>
		internal static string ImportError_DataType_NameMissing => "The data type has no name.";
		internal static string ImportError_DataType_BaseTypeMissing => "The data type has no base type.";
		internal static string ImportWarning_DataType_InitialValueIgnored => "The initial value of a structure is ignored.";
		internal static string ImportError_Union_NameMissing => "The union has no name.";
		internal static string ImportError_Library_NameMissing => "A library has no name.";
		internal static string ImportError_Library_NamespaceMissing => "A library has no namespace.";
		internal static string ImportError_Library_HideWhenReferencedAsDependencyMalformed => "The attribute 'HideWhenReferencedAsDependency' of a library is malformed.";
		internal static string ImportError_Library_PublishSymbolsInContainerMalformed => "The attribute 'PublishSymbolsInContainer' of a library is malformed.";
		internal static string ImportError_Library_SystemLibraryMalformed => "The attribute 'SystemLibrary' of a library is malformed.";
		internal static string ImportError_Library_LinkAllContentMalformed => "The attribute 'LinkAllContent' of a library is malformed.";
		internal static string ImportError_Library_DefaultResolutionMissing => "A placeholder has no default resolution.";
		internal static string ImportError_Library_ResolverGuidMalformed => "The resolver GUID of a placeholder is malformed.";
		internal static string LibManObjectName => "Library Manager";
		/// <summary>
		/// AddObject fills {0} with the object name through string.Format, so a type named MyType
		/// gives "The object MyType cannot be added under this parent."
		/// </summary>
		internal static string ImportError_ParentRefused => "The object {0} cannot be added under this parent.";
		internal static string ExportError_SignatureMissing => "The object has no compiled signature; build the project first.";
	}
}
