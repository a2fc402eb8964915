using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.POUObject;

namespace PELTELOR.ElreVia.TransitionObject
{
    #region common object handling functions
	/// <summary>
	/// Shared parent-acceptance rules and type guid lookup for the transition object types.
	/// </summary>
	internal abstract class Common
	{
 		/// <summary>
		/// Returns whether child objects of the passed type can be accepted.
		/// </summary>
		/// <param name="childObjectType">The type of the candidate child object.</param>
		/// <returns>True if specified object type is accepted.</returns>
		/// <seealso cref="IProjectEvents.AcceptsChildObject"/>
		public static bool AcceptsChildObject(Type childObjectType)
		{
			return true;
		}

		/// <summary>
		/// Returns whether the specified candidate parent object is accepted.
		/// </summary>
		/// <param name="parentObject">The candidate parent object to accept or not</param>
		/// <returns>True if parent object is accepted.</returns>
		/// <seealso cref="IProjectEvents.AcceptsParentObject"/>
		public static bool AcceptsParentObject(IObject parentObject)
		{
			// Only POUs can hold transitions. Any other parent is rejected.
			IPOUObject pou = parentObject as IPOUObject;
			if(pou == null)
				return false;

			// The cast throws InvalidCastException if the POU interface is not an
			// ILanguageModelSnippetProvider.
			string snippet = ((ILanguageModelSnippetProvider)pou.Interface).GetDeclarationSnippet();
			IScanner scanner = APEnvironment.LanguageModelMgr.CreateScanner(snippet, false, false, false, false);
			IToken token = new Token();

			// Only the first operator token decides: FUNCTION rejects the parent and any other
			// operator accepts it. A declaration with no operator token is accepted.
			while(scanner.GetNext(ref token) != TokenType.EOF)
			{
				if(token.Type == TokenType.Operator)
				{
					if(scanner.GetOperator(token) == Operator.Function)
						return false;
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns -1 when the parent is rejected. Child objects are never inspected.
		/// </summary>
		public static int CheckRelationships(IObject parentObject, IObject[] childObjects)
		{
			if(!AcceptsParentObject(parentObject))
				return -1;

			return 0;
		}

		public static Guid TypeGuidFromPublicObject(object obj)
		{
			if(obj == null) throw new ArgumentNullException("obj");
			// inherit is false, so the attribute must sit on the exact runtime type. An attribute
			// on a base class is not found.
			object[] typeGuidArray = obj.GetType().GetCustomAttributes(typeof(TypeGuidAttribute), false);
			if(typeGuidArray.Length == 0)
				throw new ArgumentException("obj is no public type because there is no typeguid attribute", "obj");
			else
				return ((TypeGuidAttribute)typeGuidArray[0]).Guid;
		}
	}
	#endregion
}
