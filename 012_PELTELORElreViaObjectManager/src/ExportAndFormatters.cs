/*
 * Holds the export container, which archives a meta object, its object and the profile information
 * under fixed storage names. It also holds a thin binary-formatter wrapper for the auxiliary lists
 * of missing type information. The two list formatter subclasses add no members, so they differ
 * from ListFormatter only by their type.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// An exported object: its meta object (with the object) and the profile it was exported for.
	/// </summary>
	[TypeGuid("{4F6A2D8E-1B3C-4E5F-9A7B-0C2D4E6F8A13}")]
	[StorageVersion("3.3.0.0")]
	internal class VersionedExportObject : GenericObject2
	{
		/// <summary>
		/// Each field is archived under the given name, and is cloned when the export object is
		/// duplicated.
		/// </summary>
		[DefaultSerialization("MetaObject")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private MetaObject _metaObject;

		[DefaultSerialization("Object")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private IObject _object;

		[DefaultSerialization("ProfileInformation")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private ProfileInformation _profileInformation;

		/// <summary>
		/// Creates an empty instance whose fields are set only by deserialization.
		/// </summary>
		public VersionedExportObject()
		{
		}

		internal VersionedExportObject(MetaObject metaObject, ProfileInformation profileInformation)
		{
			_metaObject = metaObject;
			// The object is also kept in its own field beside the meta object, so it is archived
			// under its own name.
			_object = metaObject.Object;
			_profileInformation = profileInformation;
		}
	}

	/// <summary>
	/// Reads and writes the lists of missing type information kept as auxiliary files.
	/// </summary>
	internal abstract class ListFormatter : IFormatter
	{
		/// <summary>
		/// Every member forwards to this one formatter, so Binder, Context or SurrogateSelector set
		/// here apply to all later Serialize and Deserialize calls.
		/// </summary>
		private readonly BinaryFormatter _formatter = new BinaryFormatter();

		public SerializationBinder Binder { get { return _formatter.Binder; } set { _formatter.Binder = value; } }
		public StreamingContext Context { get { return _formatter.Context; } set { _formatter.Context = value; } }
		public ISurrogateSelector SurrogateSelector { get { return _formatter.SurrogateSelector; } set { _formatter.SurrogateSelector = value; } }

		public object Deserialize(Stream serializationStream)
		{
			return _formatter.Deserialize(serializationStream);
		}

		public void Serialize(Stream serializationStream, object graph)
		{
			_formatter.Serialize(serializationStream, graph);
		}
	}

	internal class MissingTypeInformationListFormatter : ListFormatter
	{
	}

	internal class MissingTypeInformation2ListFormatter : ListFormatter
	{
	}
}
