using System;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Cached Type values of the types the object manager tests often.
	/// </summary>
	internal static class Typeof
	{
		internal static readonly Type Strings = typeof(Strings);
		internal static readonly Type IFolderObject = typeof(IFolderObject);
		internal static readonly Type IMergeableObject = typeof(IMergeableObject);
		internal static readonly Type IOrderedSubObjects = typeof(IOrderedSubObjects);
		internal static readonly Type ITransientObject = typeof(ITransientObject);
		internal static readonly Type IUnknownObject = typeof(IUnknownObject);
	}

	/// <summary>
	/// The resource class of Strings.resx.
	/// </summary>
	internal class Strings
	{
	}
}
