/*
 * Placeholder object of unknown type. MetaObject uses it when no project is available, and it can
 * carry the exception that prevented a real object. Every IObject member answers with a neutral
 * value: renaming is refused, no children or parents are accepted, strings are empty, and the
 * embedded objects, id generator and namespace are null or empty.
 */
using System;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{

	/// <summary>
	/// Represents an object of an unknown type.
	/// </summary>
	[TypeGuid("{5B880F90-ED88-492b-9DEC-5E72801AA77C}")]
	[StorageVersion("3.3.0.0")]
	public class UnknownObject : GenericObject2, IUnknownObject
	{
		#region private data members

		/// <summary>
		/// Set and cleared by MetaObject.SetObject when the placeholder is linked or replaced; not
		/// marked for duplication.
		/// </summary>
		private IMetaObject _metaObject;

		/// <summary>
		/// Copied, not cloned, on duplication.
		/// </summary>
		[DefaultDuplication(DuplicationMethod.Copy)]
		private Exception _exception;
		#endregion

		/// <summary>
		/// empty ctor for deserialization
		/// </summary>
		public UnknownObject()
		{
		}

		/// <summary>
		/// ctor, for the object where the exception occurs
		/// </summary>
		/// <param name="ex">the exception</param>
		public UnknownObject(Exception ex)
		{
			_exception = ex;
		}

		#region IObject

		#region checking

		public int CheckRelationships(IObject parentObject, IObject[] childObjects)
		{
			return 0;
		}

		public bool CanRename
		{
			get
			{
				return false;
			}
		}
		
		public bool AcceptsChildObject(Type childObjectType)
		{
			return false;
		}

		public Guid Namespace
		{
			get
			{
				return Guid.Empty;
			}
		}

		public void HandleRenamed()
		{
		}

		public string GetPositionText(long nPosition)
		{
			return String.Empty;
		}
		#endregion

		#region general

		public IMetaObject MetaObject
		{
			get
			{
				return _metaObject;
			}
			set
			{
				_metaObject = value;
			}
		}

		#endregion

		#region object name

		public bool CheckName(string stName)
		{
			return false;
		}
		#endregion

		#region embedded objects

		public IEmbeddedObject[] EmbeddedObjects
		{
			get
			{
				// Null makes MetaObject.SetObject leave the embedded type guids null, which yields
				// an empty embedded type array.
				return null;
			}
		}
		#endregion

		#region unied id generator

		public IUniqueIdGenerator UniqueIdGenerator
		{
			get
			{
				return null;
			}
		}

		#endregion

		#region search, replace

		public string GetContentString(ref long nPosition, ref int nLength, bool bWord)
		{
			return String.Empty;
		}

		#endregion

		#region meta object interactions

		public bool AcceptsParentObject(IObject parentObject)
		{
			return false;
		}
		
		#endregion

		#endregion
	}
}
