/*
 * Lets project compare and merge handle transition objects. The comparer and the three-way merger
 * only decide which object types they accept and then hand every equality check and merge to the
 * environment's generic embedded-object comparer and merger. The local unique id generator
 * implements each IUniqueIdGenerator member explicitly by forwarding to DefaultUniqueIdGenerator.
 */
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.ProjectCompare;
using ITransitionObject = PELTELOR.ElreVia.TransitionObject.ITransitionObject;

namespace PELTELOR.ElreVia.TransitionObject
{
	/// <summary>
	/// An object comparer providing comparison of <see cref="TransitionObject"/> objects.
	/// </summary>
	[TypeGuid("{EC161988-CEC3-44dc-B054-21BCE119889A}")]
	public class TransitionObjectComparer : IObjectComparer
	{
		#region IObjectComparer Members

		public bool AcceptsObjectType(Type objectType, Type[] embeddedObjectTypes)
		{
			// Requires exactly one embedded type, and that type must be an implementation object;
			// zero or two embedded types give false.
			return
				objectType != null &&
				typeof(ITransitionObject).IsAssignableFrom(objectType) &&
				embeddedObjectTypes.Length == 1 &&
				typeof(IImplementationObject).IsAssignableFrom(embeddedObjectTypes[0]);
		}

		public bool CheckEquality(IObject leftObject, IObject rightObject, bool bIgnoreWhitespace, bool bIgnoreComments, bool bIgnoreProperties)
		{
			// Equality is decided entirely by the generic comparer, with the whitespace, comment
			// and property flags passed through unchanged.
			return
				APEnvironment.GenericEmbeddedObjectComparer.CheckEquality(leftObject, rightObject, bIgnoreWhitespace, bIgnoreComments, bIgnoreProperties);
		}

		#endregion
	}

    /// <summary>
    /// An three way merger providing comparison of <see cref="TransitionObject"/> objects.
    /// </summary>
    [TypeGuid("{075F57EB-9E86-4A8C-BD62-D27CF6EC1AC0}")]
    public class TransitionObject3WayMerger : IObject3WayMerger
    {
        #region IObject3WayMerger Members

        public bool AcceptsObjectType(Type objectType, Type[] embeddedObjectTypes)
        {
            // Unlike the comparer, this tests the concrete TransitionObject class rather than the
            // interface, and leaves the embedded-type check to the generic merger.
            return
                objectType != null &&
                typeof(TransitionObject).IsAssignableFrom(objectType) &&
                APEnvironment.GenericEmbeddedObject3WayMerger.AcceptsObjectType(embeddedObjectTypes);
        }

        public MergeFlags GetSupportedMergeFlags(Type objectType, Type[] embeddedObjectTypes)
        {
            return
                APEnvironment.GenericEmbeddedObject3WayMerger.GetSupportedMergeFlags(embeddedObjectTypes);
        }

        public MergeResult Merge(MergeFlags flags, IObject destinationObject, IObject baseObject, IObject incomingObject)
        {
            return
                APEnvironment.GenericEmbeddedObject3WayMerger.Merge(flags, destinationObject, baseObject, incomingObject);
        }

        public MergeResult Merge(MergeFlags flags, IObject destinationObject, IObject baseObject, IObject incomingObject, IObject olderObject)
        {
            // Same as the four-argument overload, but also passes olderObject to the generic
            // merger.
            return
                APEnvironment.GenericEmbeddedObject3WayMerger.Merge(flags, destinationObject, baseObject, incomingObject, olderObject);
        }

        #endregion
    }
    #region unique Id support
	/// <summary>
	/// Explicit implementations route every call made through IUniqueIdGenerator to the matching
	/// base method; each one only forwards.
	/// </summary>
	class LocalUniqueIdGenerator : DefaultUniqueIdGenerator, IUniqueIdGenerator
	{
		#region IUniqueIdGenerator Members

		void IUniqueIdGenerator.Reset()
		{
			base.Reset();
		}

		long IUniqueIdGenerator.GetNext(bool bMarkAsUsed)
		{
			return base.GetNext(bMarkAsUsed);
		}

		void IUniqueIdGenerator.Use(long nId)
		{
			base.Use(nId);
		}

		bool IUniqueIdGenerator.IsUsed(long nId)
		{
			return base.IsUsed(nId);
		}

		void IUniqueIdGenerator.RestoreFromString(string st)
		{
			base.RestoreFromString(st);
		}

		string IUniqueIdGenerator.StoreToString()
		{
			return base.StoreToString();
		}

		#endregion
	}
	#endregion
}
