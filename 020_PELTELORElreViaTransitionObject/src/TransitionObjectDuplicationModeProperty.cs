using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.TransitionObject
{
	/// <summary>
	/// An <see cref="PELTELOR.ElreVia.Core.Objects.IObjectProperty"/> that gets stored with a plugin object to store the duplication mode.
	/// </summary>
	[TypeGuid("{B692D244-1E38-4327-8158-14155DCD4996}")]
	[StorageVersion("3.5.9.0")]
	public class TransitionObjectDuplicationModeProperty: GenericObject2, ITransitionObjectDuplicationModeProperty
	{
		/// <summary>
		/// Stored under the name "Embedded", not under the field or property name. Renaming
		/// _bEmbedded or Deep keeps stored data readable, but changing this string does not.
		/// </summary>
		[DefaultSerialization("Embedded")]
		[StorageVersion("3.5.9.0")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		protected bool _bEmbedded;

		/// <summary>
		/// GUID, that identifies this property.
		/// </summary> 
		public static System.Guid Guid
		{
			get
			{
				// The GUID comes from the TypeGuid attribute on the class. Without that attribute,
				// the [0] index throws IndexOutOfRangeException.
				return ((TypeGuidAttribute)typeof(TransitionObjectDuplicationModeProperty).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid;
			}
		}
			
		/// <summary>
		/// Create a TransitionObjectDuplicationModeProperty.
		/// </summary>
		public TransitionObjectDuplicationModeProperty()
		{
		}

		/// <summary>
		/// Control the duplication mode.
		/// </summary> 
		public bool Deep
		{
			// Deep is simply the stored _bEmbedded flag.
			get { return _bEmbedded; }
			set { _bEmbedded = value;}
		}

	}
}
