/*
 * Keeps copied objects as a list of entries and moves that list to and from a stream through
 * archive writers and readers created by guid. Each entry records a meta object's guid, name,
 * object and properties, plus the parent guid and name path given by the caller and a root flag.
 * Write saves the entry array and passes the profile and reporter only when a profile was given
 * and the writer supports IArchiveWriter2. Read replaces the list only after the loaded archive
 * proves to be an array of entries. CanRead runs a throwaway Read and puts the stream position
 * back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// One copied object: whether it was selected itself (a root), its parent and path at the time
	/// of the copy, its name, object and properties.
	/// </summary>
	[TypeGuid("{8B1C3D5E-7F9A-4B2C-9D4E-6A8B0C2D4E61}")]
	[StorageVersion("3.3.0.0")]
	internal class ObjectStreamEntry : GenericObject2
	{
		[DefaultSerialization("IsRoot")] [DefaultDuplication(DuplicationMethod.Copy)] private bool _bIsRoot;
		[DefaultSerialization("ObjectGuid")] [DefaultDuplication(DuplicationMethod.Copy)] private Guid _objectGuid;
		[DefaultSerialization("ParentGuid")] [DefaultDuplication(DuplicationMethod.Copy)] private Guid _parentGuid;
		[DefaultSerialization("Name")] [DefaultDuplication(DuplicationMethod.Copy)] private string _stName;
		/// <summary>
		/// Path, object and properties are cloned on duplication, while the flag, guids and name
		/// are copied.
		/// </summary>
		[DefaultSerialization("Path")] [DefaultDuplication(DuplicationMethod.Clone)] private string[] _path;
		[DefaultSerialization("Object")] [DefaultDuplication(DuplicationMethod.Clone)] private IObject _object;
		[DefaultSerialization("Properties")] [DefaultDuplication(DuplicationMethod.Clone)] private IObjectProperty[] _properties;

		public ObjectStreamEntry()
		{
		}

		internal ObjectStreamEntry(bool bIsRoot, IMetaObject metaObject, Guid parentGuid, string[] path)
		{
			_bIsRoot = bIsRoot;
			// Guid, name, object and properties come from the meta object at construction; parent
			// guid and path come from the caller.
			_objectGuid = metaObject.ObjectGuid;
			_parentGuid = parentGuid;
			_stName = metaObject.Name;
			_path = path;
			_object = metaObject.Object;
			_properties = metaObject.Properties;
		}

		internal bool IsRoot => _bIsRoot;
		internal Guid ObjectGuid => _objectGuid;
		internal Guid ParentGuid => _parentGuid;
		internal string Name => _stName;
		internal string[] Path => _path;
		internal IObject Object => _object;
		/// <summary>
		/// Never null: an entry read without stored properties yields an empty array.
		/// </summary>
		internal IObjectProperty[] Properties => _properties ?? new IObjectProperty[0];
	}

	/// <summary>
	/// Copied objects as they are written to and read from the clipboard stream.
	/// </summary>
	internal class ObjectStream : IPSObjectStream
	{
		private readonly LList<ObjectStreamEntry> _entries = new LList<ObjectStreamEntry>();
		private readonly Profile _profile;

		internal ObjectStream()
		{
		}

		internal ObjectStream(Profile profile, string stProfileName)
		{
			_profile = profile;
		}

		internal int EntryCount => _entries.Count;

		internal void _AddEntry(ObjectStreamEntry entry)
		{
			_entries.Add(entry);
		}

		internal ObjectStreamEntry _GetEntry(int nIndex)
		{
			return _entries[nIndex];
		}

		internal void Write(Stream stream, Guid archiveWriterGuid, IArchiveReporter reporter)
		{
			IArchiveWriter writer = APEnvironment.CreateArchiveWriter(archiveWriterGuid);
			writer.Initialize(stream, Encoding.UTF8);
			// With no profile, or a writer lacking IArchiveWriter2, the plain Save runs and the
			// reporter goes unused.
			if (_profile != null && writer is IArchiveWriter2)
				((IArchiveWriter2)writer).Save(_entries.ToArray(), _profile, reporter);
			else
				writer.Save(_entries.ToArray());
		}

		public void Read(Stream stream, Guid archiveReaderGuid)
		{
			IArchiveReader reader = APEnvironment.CreateArchiveReader(archiveReaderGuid);
			reader.Initialize(stream);
			object[] entries = reader.Load() as object[];
			// A null load, a result that is not object[], or any single element of another type
			// rejects the whole stream; an empty array passes and gives an empty list.
			if (entries == null || !entries.All(e => e is ObjectStreamEntry))
				throw new InvalidDataException("The stream holds no copied objects.");
			// The list is cleared only after validation, so a failed Read keeps the earlier
			// entries.
			_entries.Clear();
			_entries.AddRange(entries.Cast<ObjectStreamEntry>());
		}

		/// <summary>
		/// True when the stream holds copied objects; the stream position is kept.
		/// </summary>
		internal static bool CanRead(Stream stream, Guid archiveReaderGuid)
		{
			long lPosition = stream.Position;
			try
			{
				// A fresh instance keeps the current stream's entries untouched; any exception,
				// including one from creating the reader, becomes false.
				new ObjectStream().Read(stream, archiveReaderGuid);
				return true;
			}
			catch
			{
				return false;
			}
			finally
			{
				// Runs on both outcomes, so the stream must support seeking because Position is
				// read and set.
				stream.Position = lPosition;
			}
		}
	}

	/// <summary>
	/// A pasted object with the name and properties it came with.
	/// </summary>
	internal class PastedObject : IPastedObject
	{
		internal PastedObject(string stName, IObject obj, IObjectProperty[] properties)
		{
			Name = stName;
			Object = obj;
			Properties = properties;
		}

		public string Name { get; private set; }
		public IObject Object { get; private set; }
		public IObjectProperty[] Properties { get; private set; }
	}
}
