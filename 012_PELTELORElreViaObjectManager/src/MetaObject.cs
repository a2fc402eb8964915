/*
 * Wraps a project object with its identity (project handle, object guid, parent guid, name), its
 * persisted type guids and a dictionary of custom properties keyed by property type guid. The
 * wrapped object is loaded lazily through the owning project and may be dropped again after
 * access. The type guids are kept so ObjectType and EmbeddedObjectTypes resolve without loading
 * the object. Property changes go through the project's modifying/modified notifications, and the
 * modifying step can veto by returning an exception. After deserialization or cloning, the public
 * guid properties are rebuilt from the fields and the object is re-linked through SetObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core.Desktop;
using System.Linq;

namespace PELTELOR.ElreVia.ObjectManager
{

	/// <summary>
	/// Equality and hashing use only the project handle and object guid, so two instances for the
	/// same object are equal whatever their names, properties or loaded objects.
	/// </summary>
	[DebuggerDisplay("Name: {_stName}, Project: {_nProjectHandle}, Guid: {_objectGuid}")]
	[TypeGuid("{81297157-7EC9-45ce-845E-84CAB2B88ADE}")]
	[StorageVersion("3.3.0.0")]
	class MetaObject : GenericObject2, IMetaObject8, IDisposable, ICompiledLibraryAmendableMetaObject
	{
		#region IIncompleteDeserialization implementation

		/// <summary>
		/// Any non-null info counts as incomplete, whether it carries a warning, a cancellation,
		/// skipped data or an unknown object.
		/// </summary>
		public bool DeserializedIncompletely
		{
			get
			{
				return this.IncompleteDeserializationInfo != null;
			}
		}

		public IIncompleteDeserializationInfo IncompleteDeserializationInfo { get; set; }

		public void SetIncompleteDeserializationInfo(IIncompleteDeserializationInfo deserializationInfo)
		{
			this.IncompleteDeserializationInfo = deserializationInfo;
		}

		#endregion

		#region pseudo object properties
		[DefaultSerialization("Guid")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		private Guid _objectGuid;

		[DefaultSerialization("ParentGuid")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		private Guid _parentObjectGuid;

		[DefaultSerialization("Name")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		private string _stName;

		[DefaultSerialization("EmbeddedTypeGuids")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private Guid[] _embeddedObjectTypeGuids;

		/// <summary>
		/// Has no serialization attribute; it is set only by the constructors and copied on
		/// duplication.
		/// </summary>
		[DefaultDuplication(DuplicationMethod.Copy)]
		private int _nProjectHandle;

		/// <summary>
		/// Null means the object is not loaded; the Object getter and EnsureObjectLoaded fill it on
		/// demand.
		/// </summary>
		[DefaultDuplication(DuplicationMethod.Clone)]
		private IObject _obj;

		/// <summary>
		/// Both caches are derived from the persisted type guids by UpdateCachedTypes; null means
		/// "not computed yet".
		/// </summary>
		[DefaultDuplication(DuplicationMethod.Clone)]
		private Type _cachedObjectType;
		[DefaultDuplication(DuplicationMethod.Clone)]
		private Type[] _cachedEmbeddedObjectTypes;
		#endregion

		#region custom properties
		// custom properties are serialized/deserialized and duplicated with the meta object as a whole

		[DefaultSerialization("Properties")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private GuidToObjectPropertyDictionary _properties = new GuidToObjectPropertyDictionary();

		[DefaultSerialization("Timestamp")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		private long _nObjectTimeStamp;
		#endregion

		[DefaultSerialization("TypeGuid")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		private Guid _objectTypeGuid = Guid.Empty;

		/// <summary>
		/// Ticks of the last access through Object or SetObject; not serialized.
		/// </summary>
		private long _nObjectLastAccessTime;

		#region constructors

		public MetaObject()
		{
		}

		public MetaObject(int nProjectHandle)
		{
			_nProjectHandle = nProjectHandle;
		}
		
		/// <summary>
		/// Rejects a null object or name. SetObject(obj, true, -1) sets the timestamp to the
		/// current ticks and derives the type guids from obj.
		/// </summary>
		public MetaObject(int nProjectHandle, Guid objectGuid, IObject obj, string stName)
		{
			if (obj == null)
			{
				throw new ArgumentNullException("obj");
			}

			if (stName == null)
			{
				throw new ArgumentNullException("stName");
			}

			_nProjectHandle = nProjectHandle;
			_objectGuid     = objectGuid;

			SetObject(obj, true, -1);
			
			_stName = stName;
		}

		internal MetaObject(int _nProjectHandle, IProjectSourceNode node, Guid structuredViewGuid)
		{
			this._nProjectHandle = _nProjectHandle;

			this._objectGuid   = node.ObjectGuid;
			this._stName       = node.Name;	

			// Only the first structured-view folders property of the node is kept; any later ones
			// are skipped.
			ISVFoldersProperty svFolders = null;;
			foreach (IObjectProperty prop in node.GetProperties())
			{
				if (prop is ISVFoldersProperty)
				{
					if (svFolders == null)
                    {
						svFolders = prop as ISVFoldersProperty;
						_properties.Add(TypeGuidAttribute.FromObject(prop).Guid, prop);
					}
                }
				else
				{
					_properties.Add(TypeGuidAttribute.FromObject(prop).Guid, prop);
				}
			}


			IProjectSourceNode parent = node.Parent;
			// When the node or its direct parent is a folder, the structured-view parent is
			// recorded. The folder whose StructuredViewGuid is used is the node's own object if
			// the node is a folder, otherwise the parent's; the parent guid is always the direct
			// parent's.
			if (parent != null 
				   && (   Typeof.IFolderObject.IsAssignableFrom(node.ObjectType)
					   || Typeof.IFolderObject.IsAssignableFrom(parent.ObjectType)
				   )
			   )
			{
				IFolderObject parentObject = null;
				if (Typeof.IFolderObject.IsAssignableFrom(node.ObjectType))
				{
					parentObject = node.GetObject() as IFolderObject;
				}
				else
				{
					parentObject = parent.GetObject() as IFolderObject;

				}
				
				// An existing property is changed in place and is already in the dictionary; only
				// a newly created one has to be added.
				ISVFoldersProperty svFoldersClone = svFolders ?? new SVFoldersProperty();
				svFoldersClone.SetParentObject(parentObject.StructuredViewGuid, parent.ObjectGuid);
				if (svFolders == null)
				{
					_properties.Add(SVFoldersProperty.TypeGuid, svFoldersClone);
				}
            }
			// Skips folder ancestors. Example: an object in folder F under device D gets D's guid
			// as its parent guid.
			while (parent != null && Typeof.IFolderObject.IsAssignableFrom(parent.ObjectType))
			{
				parent = parent.Parent;
			}
			
			// Folder nodes, and nodes with no non-folder ancestor, get Guid.Empty as their parent.
			if (parent == null || Typeof.IFolderObject.IsAssignableFrom(node.ObjectType))
			{
				this._parentObjectGuid = Guid.Empty;
			}
			else
			{
				this._parentObjectGuid = parent.ObjectGuid;
			}

			// A null array leaves the embedded guids null; the cache is then rebuilt as an empty
			// array on first access through EmbeddedObjectTypes.
			_cachedEmbeddedObjectTypes = node.EmbeddedObjectTypes;
			if (_cachedEmbeddedObjectTypes != null)
			{
				_embeddedObjectTypeGuids = Array.ConvertAll(_cachedEmbeddedObjectTypes, 
					t => TypeGuidAttribute.FromType(t).Guid
				);
			}
			_cachedObjectType = node.ObjectType;
			_objectTypeGuid = TypeGuidAttribute.FromType(node.ObjectType).Guid;
		}

		#endregion

		#region serialization

		/// <summary>
		/// The base call stores the field first; then the public mirror properties are refreshed,
		/// with null arrays turned into empty ones.
		/// </summary>
		public override void SetSerializableValue(string stValueName, object value)
		{
			base.SetSerializableValue(stValueName, value);

			if (stValueName == "TypeGuid")
			{
				ObjectTypeGuid = (Guid)value;
			}
			else if (stValueName == "EmbeddedTypeGuids")
			{
				if (value != null)
				{
					EmbeddedObjectTypeGuids = (Guid[])value;
				}
				else
				{
					EmbeddedObjectTypeGuids = new Guid[0];
				}
			}
			else if (stValueName == "Properties")
			{
				if (value != null)
				{
					PropertyTypeGuids = GetPropertyTypeGuids((GuidToObjectPropertyDictionary)value);
				}
				else
				{
					PropertyTypeGuids = new Guid[0];
				}
			}
		}

		/// <summary>
		/// Keys are taken in dictionary enumeration order; null input gives an empty array.
		/// </summary>
		private Guid[] GetPropertyTypeGuids(GuidToObjectPropertyDictionary properties)
		{
			if(properties!=null)
			{
				Guid[] propertytypeguids = new Guid[properties.Count];
				int index = 0;
				foreach (DictionaryEntry prop in properties)
				{
					propertytypeguids[index++] = (Guid)prop.Key;
				}
				return propertytypeguids;
			}
			else
			{
				return new Guid[0];
			}
		}
		#endregion

		#region custom properties handling

		/// <summary>
		/// add a property
		/// </summary>
		public void AddProperty(IObjectProperty property)
		{
			AddProperty(property, true);
		}

		/// <summary>
		/// add a property
		/// </summary>
		public void AddProperty(IObjectProperty property, bool bCheckModifiable)
		{
			if (property == null)
			{
				throw new ArgumentNullException("property");
			}

			if (bCheckModifiable && !IsToModify)
			{
				throw new ObjectReadOnlyException(ProjectHandle, ObjectGuid, Common.SafeGetFullName(ProjectHandle, ObjectGuid));
			}
			
			var proj = SafeGetProject();
			if (proj == null)
			{
				return;
			}

			Guid propTypeGuid = TypeGuidAttribute.FromObject(property).Guid;
			IObjectProperty prevProp = GetProperty(propTypeGuid);

			var exc = proj.RaiseObjectPropertyModifying(ProjectHandle, ObjectGuid, prevProp, property);
			if (exc != null)
			{
				throw exc;
			}
			_AddProperty(property);
			proj.RaiseObjectPropertyModified(ProjectHandle, ObjectGuid, prevProp, property);
		}

		/// <summary>
		/// get a custom property
		/// </summary>
		public IObjectProperty GetProperty(Guid propertyGuid)
		{
			return _properties[propertyGuid];
		}

		/// <summary>
		/// get all custom properties
		/// </summary>
		public IObjectProperty[] Properties
		{
			get
			{
				// Returns a fresh array, so changing it does not touch the dictionary.
				IObjectProperty[] props = new IObjectProperty[_properties.Count];
				int index = 0;
				foreach (DictionaryEntry entry in _properties)
				{
					props[index++] = (IObjectProperty)entry.Value;
				}
				return props;
			}
		}

		/// <summary>
		/// remove a custom property
		/// </summary>
		public void RemoveProperty(Guid propertyGuid)
		{
			// Throws when read-only; without a project, or for a property guid not present,
			// nothing happens and no notifications are raised.
			if (!IsToModify)
			{
				throw new ObjectReadOnlyException(ProjectHandle, ObjectGuid, Common.SafeGetFullName(ProjectHandle, ObjectGuid));
			}

			var proj = SafeGetProject();
			if (proj == null)
			{
				return;
			}

			var prop = GetProperty(propertyGuid);
			if (prop != null)
			{
				var exc = proj.RaiseObjectPropertyModifying(ProjectHandle, ObjectGuid, prop, null);
				if (exc != null)
				{
					throw exc;
				}
				_properties.Remove(propertyGuid);
				proj.RaiseObjectPropertyModified(ProjectHandle, ObjectGuid, prop, null);
			}
		}

		#region helpers
		/// <summary>
		/// Copies the custom properties from another meta object to
		/// this meta object. All existing properties will be removed.
		/// </summary>
		internal void CopyPropertiesFrom(IMetaObject metaObject)
		{
			// Replaces all properties without a modifiability check and without notifications.
			Debug.Assert(metaObject != null);

			_properties.Clear();
			IObjectProperty[] props = metaObject.Properties;
			Debug.Assert(props != null);

			foreach(IObjectProperty p in props)
			{
				_AddProperty(p);
			}
		}

		private void _AddProperty(IObjectProperty property)
		{
			Debug.Assert(property != null);

			Guid propTypeGuid = TypeGuidAttribute.FromObject(property).Guid;

			// Indexer assignment replaces a property of the same type; the exposed
			// PropertyTypeGuids list is rebuilt after every store.
			_properties[propTypeGuid] = property;
			PropertyTypeGuids = GetPropertyTypeGuids(_properties);
		}

		#endregion helpers
		#endregion

		#region IMetaObject implementation

		public Guid ParentObjectGuid
		{
			get
			{
				return _parentObjectGuid;
			}

			set
			{
				_parentObjectGuid = value;
			}
		}

		/// <summary>
		/// nonpersistent data
		/// </summary>
		public Guid Namespace
		{
			get
			{
				// Uses the Object getter, so this may load the object.
				return Object.Namespace;
			}
		}

		/// <summary>
		/// nonpersistent data
		/// </summary>
		public Guid[] SubObjectGuids
		{
			get
			{
				var proj = SafeGetProject();
				if (proj == null)
				{
					return new Guid[0];
				}
				// An unavailable project gives an empty array rather than an exception.
				return proj.GetSubObjectGuids(ObjectGuid);
			}
		}

		/// <summary>
		/// Gets the index of an object in the parent folder. The index specifies creation
		/// order, not the current index in any order view.
		/// </summary>
		public int Index
		{
			get
			{
				var proj = SafeGetProject();
				if (proj == null)
				{
					// -1 means the project is unavailable.
					return -1;
				}
				return proj.GetIndex(ObjectGuid);
			}
		}

		/// <summary>
		/// nonpersistent data
		/// </summary>
		public bool OrderedSubObjects
		{
			get
			{
				Type objectType = ObjectType;
				// Uses the cached type only, so it works without loading the object.
				return Typeof.IOrderedSubObjects.IsAssignableFrom(objectType);
			}
		}

		/// <summary>
		/// see IMetaObject.Object
		/// </summary>
		internal IObject CurrentObjectReference
		{
			get
			{
				return _obj;
			}
		}

		/// <summary>
		/// Gets the object and loads it if necessary.
		/// Warning: May return an incomplete object, i.e. if the defining object is currently
		/// loaded only partially and the current object is embedded. 
		/// The IsObjectLoaded is true, but the Object is still incomplete.
		/// </summary>
		public IObject Object
		{
			// Updates the access time, then asks the project to load the object into this meta
			// object; without a project an UnknownObject placeholder is stored. If the project
			// says not to keep it, the finally block clears _obj after the return value is taken:
			// the caller gets the object, but the next access loads it again.
			get
			{
				bool bKeepInMemory = true;

				_nObjectLastAccessTime = DateTime.Now.Ticks;
				if (_obj == null)
				{
					var proj = SafeGetProject();
					if (proj != null)
					{
						proj.LoadObject(this, out bKeepInMemory);
					}
					else
					{
						_obj = new UnknownObject();
					}
				}
				Debug.Assert(_obj != null);

				try
				{
					return _obj;
				}
				finally
				{
					if (!bKeepInMemory)
					{
						_obj = null;
					}
				}
			}
		}

		/// <summary>
		/// Same loading as the Object getter, but ignores the keep-in-memory answer and does not
		/// touch the access time.
		/// </summary>
		internal void EnsureObjectLoaded()
		{
			if (_obj == null)
			{
				var proj = SafeGetProject();
				if (proj != null)
				{
					bool bKeepInMemory;
					proj.LoadObject(this, out bKeepInMemory);
				}
				else
				{
					_obj = new UnknownObject();
				}
			}
		}


		/// <summary>
		/// nNewTimestamp -1 means "use the current ticks". The old object is detached, and disposed
		/// only if it is a different instance; any Dispose exception is swallowed. When obj is
		/// null, the type guids are kept, so the cached types still resolve from the persisted
		/// guids.
		/// </summary>
		public void SetObject(IObject obj, 
			bool bUpdateObjectTimestamp, long nNewTimestamp)
		{
			_nObjectLastAccessTime = DateTime.Now.Ticks;
			if (bUpdateObjectTimestamp)
			{
				if (nNewTimestamp == -1)
				{
					_nObjectTimeStamp = _nObjectLastAccessTime;
				}
				else
				{
					_nObjectTimeStamp = nNewTimestamp;
				}
			}

			if (_obj != null)
			{
				_obj.MetaObject = null;
				if (_obj is IDisposable && _obj != obj)
                {
					try
					{
						((IDisposable)_obj).Dispose();
					}
					catch
					{ }
				}
			}

			_obj = obj;
			if (_obj != null)
			{
				_obj.MetaObject = this;
				//serialization
				_objectTypeGuid = TypeGuidAttribute.FromObject(_obj).Guid;
				_embeddedObjectTypeGuids = null;
				IEmbeddedObject[] objEmbeddedObjects = _obj.EmbeddedObjects;
				if (objEmbeddedObjects != null)
				{
					// One guid per embedded object in the same order; two embedded objects give a
					// two-element array.
					_embeddedObjectTypeGuids = new Guid[objEmbeddedObjects.Length];
					for (int i = 0; i < objEmbeddedObjects.Length; i++)
					{
						_embeddedObjectTypeGuids[i] =
							TypeGuidAttribute.FromObject(objEmbeddedObjects[i]).Guid;
					}
				}

				//concrete properties
				ObjectTypeGuid = _objectTypeGuid;
				EmbeddedObjectTypeGuids = _embeddedObjectTypeGuids;
			}
			// Runs even when obj is null, so the type caches always match the current guids.
			UpdateCachedTypes();
		}


		public bool IsObjectLoaded
		{
			get
			{
				return _obj != null;
			}
		}

		/// <summary>
		/// see IMetaObject.IsToModify
		/// </summary>
		public bool IsToModify
		{
			get
			{
				var proj = SafeGetProject();
				if (proj == null)
				{
					return false;
				}
				// An unavailable project means not modifiable, so callers that check this throw
				// ObjectReadOnlyException.
				return proj.IsObjectToModify(this);
			}
		}

		/// <summary>
		/// see IMetaObject.ObjectGuid
		/// </summary>
		public Guid ObjectGuid
		{
			get
			{
				return _objectGuid;
			}
		}

		/// <summary>
		/// see IMetaObject.Name
		/// </summary>
		public string Name
		{
			get
			{
				return _stName;
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				_stName = value;
			}
		}

		/// <summary>
		/// see IMetaObject.ProjectHandle
		/// </summary>
		public int ProjectHandle
		{
			get
			{
				return _nProjectHandle;
			}
		}

		/// <summary>
		/// see IMetaObject.ObjectType
		/// </summary>
		public Type ObjectType
		{
			get
			{
				// The cache is filled lazily here; after a constructor or deserialization it may
				// still be null.
				if (_cachedObjectType == null)
				{
					UpdateCachedTypes();
				}
				Debug.Assert(_cachedObjectType != null);
				return _cachedObjectType;
			}
		}

		/// <summary>
		/// see IMetaObject.EmbeddedObjectTypes
		/// </summary>
		public Type[] EmbeddedObjectTypes
		{
			get
			{
				if (_cachedEmbeddedObjectTypes == null)
				{
					UpdateCachedTypes();
				}
				Debug.Assert(_cachedEmbeddedObjectTypes != null);
				return _cachedEmbeddedObjectTypes;
			}
		}

		/// <summary>
		/// A guid that cannot be resolved maps to the IUnknownObject type instead of failing.
		/// Example: guids [A, B] with B unregistered give [type of A, IUnknownObject]. Null
		/// embedded guids give an empty array.
		/// </summary>
		private void UpdateCachedTypes()
		{
			// object type
			try
			{
				_cachedObjectType = APEnvironment.GetType(_objectTypeGuid);
			}
			catch
			{
				_cachedObjectType = Typeof.IUnknownObject;
			}

			// embedded object types
			
			if (_embeddedObjectTypeGuids != null)
			{
				_cachedEmbeddedObjectTypes = new Type[_embeddedObjectTypeGuids.Length];

				for (int i = 0; i < _embeddedObjectTypeGuids.Length; i++)
				{
					try
					{
						_cachedEmbeddedObjectTypes[i] = APEnvironment.GetType(_embeddedObjectTypeGuids[i]);
					}
					catch
					{
						_cachedEmbeddedObjectTypes[i] = Typeof.IUnknownObject;
					}
				}
				return;
			}
			_cachedEmbeddedObjectTypes = new Type[0];
		}
		#endregion

		#region GenericObject2 overwrite

		/// <summary>
		/// Rebuilds the mirrors from the deserialized fields and re-links the object. Then it drops
		/// entries whose value is not an IObjectProperty; their keys are collected first so the
		/// dictionary is not changed while it is being enumerated.
		/// </summary>
		public override void AfterDeserialize()
		{
			base.AfterDeserialize();

			ObjectTypeGuid = _objectTypeGuid;
			EmbeddedObjectTypeGuids = _embeddedObjectTypeGuids;
			PropertyTypeGuids = GetPropertyTypeGuids(_properties);

			SetObject(_obj, false, -1);
			
			LList<Guid> faultyProperties = new LList<Guid>();

			foreach (DictionaryEntry prop in _properties)
			{
				if (!(prop.Value is IObjectProperty))
				{
					// remove dummy property
					faultyProperties.Add((Guid) prop.Key);
				}
			}
			foreach (Guid faultyProperty in faultyProperties)
			{
				_properties.Remove(faultyProperty);
			}
		}

		/// <summary>
		/// Same rebuilding as after deserialization, without the purge of non-property entries.
		/// </summary>
		public override void AfterClone()
		{
			base.AfterClone ();
			
			ObjectTypeGuid = _objectTypeGuid;
			EmbeddedObjectTypeGuids = _embeddedObjectTypeGuids;
			PropertyTypeGuids = GetPropertyTypeGuids(_properties);

			SetObject(_obj, false, -1);
		}
		#endregion

		#region IArchivable implementation

		/// <summary>
		/// Only "Properties" with version info is filtered. If any property reports that it cannot
		/// be stored for the target version, a copy without those properties is returned, with one
		/// warning per dropped property. Properties that do not implement IArchivable6 are always
		/// kept. In every other case the base value is returned.
		/// </summary>
		public override object GetSerializableValue(string stValueName, IArchiveVersionInfo info, IArchiveReporter reporter)
		{
			if (info != null)
			{
				if (stValueName == "Properties")
				{
					bool serializablePropertiesModified = false;

					foreach (DictionaryEntry prop in _properties)
					{
						IArchivable6 archivable = prop.Value as IArchivable6;
						if (archivable != null && !archivable.IsSerializableForVersion(info))
						{
							serializablePropertiesModified = true;
							break;
						}
					}

					if (serializablePropertiesModified)
					{
                        GuidToObjectPropertyDictionary serializableProperties = new GuidToObjectPropertyDictionary();

                        foreach (DictionaryEntry prop in _properties)
						{
							Guid guid = (Guid)prop.Key;
                            IObjectProperty objectProperty = (IObjectProperty)prop.Value;
							
							IArchivable6 archivable = objectProperty as IArchivable6;
							if (archivable == null || archivable.IsSerializableForVersion(info))
							{
								serializableProperties.Add(guid, objectProperty);
							}
							else if (reporter != null)
							{
								reporter.Warn(APEnvironment.Engine.ResourceManager.GetString(Typeof.Strings, "ObjectPropertyRemoved"));
							}
						}

						return serializableProperties;
					}
				}
			}
			
			return base.GetSerializableValue (stValueName, info, reporter);
		}
		#endregion

		#region helpers

		internal long ObjectLastAccessTime
		{
			get
			{
				return _nObjectLastAccessTime;
			}
		}

		/// <summary>
		/// Disposes the loaded object and swallows any exception; _obj stays set and linked.
		/// </summary>
		public void Dispose()
		{
			try
			{
				IDisposable d = _obj as IDisposable;
				if (d != null)
				{
					d.Dispose();
				}
			}
			catch
			{
			}
		}

		public override bool Equals(object obj)
		{
			if (obj is MetaObject)
			{
				MetaObject m = (MetaObject)obj;
				return    _nProjectHandle == m._nProjectHandle
					   && _objectGuid     == m._objectGuid;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return _nProjectHandle.GetHashCode() ^ _objectGuid.GetHashCode();
		}
		#endregion

		/// <summary>
		/// Replaces the linked object without creating a new meta object.
		/// </summary>
		public void ReplaceObject(IObject obj)
		{
			// Requires a modifiable object, and the timestamp is renewed to the current ticks.
			if (obj == null)
			{
				throw new ArgumentNullException("obj");
			}

			if (!IsToModify)
			{
				throw new ObjectReadOnlyException(ProjectHandle, ObjectGuid, Common.SafeGetFullName(ProjectHandle, ObjectGuid));
			}

			SetObject(obj, true, -1);
		}

		/// <summary>
		/// Gets the timestamp when the object data last changed.
		/// </summary>
		public long TimeStamp
		{
			get
			{
				return _nObjectTimeStamp;
			}
			internal set
			{
				_nObjectTimeStamp = value;
			}
		}

		public int ModificationCounter
		{
			get
			{
				// 0 when the project is unavailable.
				var proj = SafeGetProject();
				if (proj != null)
				{
					return proj.GetModificationCounter(ObjectGuid);
				}
				return 0;
			}
		}

		/// <summary>
		/// Mirror of the type guid, refreshed by SetObject, SetSerializableValue, AfterDeserialize
		/// and AfterClone.
		/// </summary>
		public Guid ObjectTypeGuid {get; private set;}

		/// <summary>
		/// Gets the GUIDS of the embedded object types.
		/// </summary>
		public IEnumerable<Guid> EmbeddedObjectTypeGuids { get; private set; }

		public IEnumerable<Guid> PropertyTypeGuids { get; private set; }

		/// <summary>
		/// Gets the project that this meta object belongs to.
		/// The identity of this projekt is still available with ProjectHandle.
		/// </summary>
		private Project SafeGetProject()
		{
			try
			{
				return APEnvironment.ObjectMgr.GetProject(_nProjectHandle);
			}
			catch (InvalidProjectHandleException)
			{
				return null;
			}
		}

        public IMetaObject CloneWithAdditionalProperties(IEnumerable<IObjectProperty> properties)
        {
            // Adds the given properties to a clone without a modifiability check or notifications;
            // a property replaces one of the same type in the clone.
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }
            var newMetaObject = (MetaObject)Clone();
            foreach (var property in properties)
            {
                newMetaObject._AddProperty(property);
            }
            return newMetaObject;
        }
    }
}
