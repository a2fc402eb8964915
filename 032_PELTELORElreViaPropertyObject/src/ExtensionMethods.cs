/*
 * Decides whether a signature is a property accessor: non-null, a Method POU with the property
 * attribute but not transition, named starting __get or __set, case ignored.
 */
using System;

using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.PropertyObject
{
	public static class ExtensionMethods
	{
		public static bool IsPropertyAccessorMethod(this ISignature subsign)
		{
			return subsign!=null && subsign.POUType == Operator.Method && subsign.HasAttribute("property")
				&& !subsign.HasAttribute("transition")
				&&
				(
					subsign.Name.StartsWith("__set", StringComparison.OrdinalIgnoreCase) ||
					subsign.Name.StartsWith("__get", StringComparison.OrdinalIgnoreCase)
				);
		}
	}
}  
