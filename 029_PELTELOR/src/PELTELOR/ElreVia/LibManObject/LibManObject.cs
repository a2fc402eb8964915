using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ELREVIA.ProjectLanguageModelProvider;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.PlcLogicObject;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LibManEditor;
using PELTELOR.ElreVia.ObjectManagerUtilities;
using PELTELOR.ElreVia.Utilities;


namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>
	/// Document type "LibMan" - managed by SysLibMan but provided by LibManObject.plugin.
	/// </summary>
	[TypeGuid("{ADB5CB65-8E1D-4a00-B70A-375EA27582F3}")]
	[StorageVersion("3.3.0.0")]
	// ReSharper disable once RedundantExtendsListEntry
	[SuppressMessage("Major Code Smell", "S1200:Classes should not be coupled to too many other classes (Single Responsibility Principle)", Justification = "Class cannot be divided into subclasses because of released interfaces")]
	public partial class LibManObject : GenericObject2,
		ILibManObject, ILibManObject2, ILibManObject3, ILibManObject4, ILibManObject5, ILibManObject6, ILibManObject7, ILibManObject8, ILibManObject9, ILibManObject10,
		// ReSharper disable once RedundantExtendsListEntry -- ILibManObject11 extends ILibManObject10, but ILM requires at least one interface with a version number
		ILibManObject11, ILanguageModelProvider, ILanguageModelProvider2, IPlaceholderRedirection, IDisposable, IHasLocalizedDisplayName, IMergeableObject, IObject2, IStructuredLanguageModelProvider, ILanguageModelProviderWithDependencies, IDeferrableLanguageModelProvider, ILibManObjectSupportsLibraryDownload, ILanguageModelProviderDespiteCacheUsage
	{
		/// <summary>
		/// Static constructor registering event handlers.
		/// </summary>
		static LibManObject()
		{
			// Handlers are registered once per process and are never removed.
			APEnvironment.ManagedLibraryMgr.Installed += ManagedLibraryMgrChanged;
			APEnvironment.ManagedLibraryMgr.Uninstalled += ManagedLibraryMgrChanged;
		}

		/// <summary>
		/// Updates the language models of all library managers of the primary project
		/// when a library is installed or uninstalled.
		/// </summary>
		private static void ManagedLibraryMgrChanged(object sender, GlobalManagedLibraryEventArgs globalManagedLibraryEventArgs)
		{
			if (APEnvironment.Engine.Projects.PrimaryProject == null)
				return;

			// Models are only refreshed from compiler 3.5.13, where library managers rebuild their
			// model after an install.
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 13))
			{
				var nProjectHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
				foreach (IMetaObjectStub mos in APEnvironment.ObjectMgrUtilitiesShared.GetAllMetaObjectStubs(nProjectHandle, typeof(ILibManObject)))
				{
					// Stubs can refer to objects or projects that closed since enumeration. Those
					// are skipped.
					if (SubscribedObjectIsAlive(mos))
						APEnvironment.Engine.UpdateLanguageModel(mos.ProjectHandle, mos.ObjectGuid);
				}
			}
		}

		private static bool SubscribedObjectIsAlive(IMetaObjectStub mos)
		{
			return mos != null
				&& APEnvironment.ObjectMgr.ExistsProject(mos.ProjectHandle)
				&& APEnvironment.ObjectMgr.ExistsObject(mos.ProjectHandle, mos.ObjectGuid);
		}

		/// <summary>
		/// Releases all library items.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			// The flag is set after Clear so that the walks in progress stop at their next check.
			_bDisposed = true;
		}

		private void Dispose(bool bDisposing)
		{
			Clear();
		}

		private LDictionary<long, ILibManItem> _idToItem;

		private IMetaObject _metaObject;
		private bool _bDisposed;

		private WeakMulticastDelegate _ehItemAdded;
		private WeakMulticastDelegate _ehItemRemoved;
		private WeakMulticastDelegate _ehItemChanged;
		private WeakMulticastDelegate _ehItemContentChanged;

		// List used only while loading, saving or cloning an LMO. 
		// Serializing LibMan items with parameter values fails after
		// introducing a new object layer for parameter tables.
		[DefaultSerialization("ParameterTable")]
		[StorageVersion("3.5.19.0")]
		[StorageIgnorable]
		[DefaultDuplication(DuplicationMethod.Clone)]
		[StorageDefaultValueEmptyCollection]
		private List<ParameterTable> ParameterTablesToSerialize
		{
			get
			{
				// Only non-empty tables are saved, ordered by library name and then by parameter
				// name. The saved output is therefore stable across runs.
				return _parameterValues.Where(x => x.Value.Count > 0).OrderBy(x => x.Key)
					.Select(ParameterTable.Create).ToList();
			}

			set
			{
				// Loading replaces all tables. Duplicate parameter names within one table make
				// ToDictionary throw.
				_parameterValues.Clear();
				foreach (var entry in value)
				{
					_parameterValues[entry.Name] = entry.Values.ToDictionary(v => v.Name, v => v.Value);
				}
			}
		}

		/// <summary>
		/// Factory method to create new managed library manager item.
		/// </summary>
		/// <returns>New managed library manager item.</returns>
        public ILibManItem CreateManagedLibManItem(IManagedLibrary managedLibrary)
        {
			return new ManagedLibManItem(Common.CreateItemId(), managedLibrary.DisplayName);
		}

		/// <summary>
		/// Is not supported.
		/// </summary>
		/// <param name="stPath">No effect.</param>
		/// <returns>No return value.</returns>
		[Obsolete("no longer supported")]
		public ILibManItem CreateUnmanagedLibManItem(string stPath)
		{
			throw new NotSupportedException("Unmanaged libraries are no longer supported");
		}

		/// <summary>
		/// Is not supported.
		/// </summary>
		/// <param name="stPath">No effect.</param>
		/// <param name="projectConverterFactoryGuid">No effect.</param>
		/// <returns>No return value.</returns>
		[Obsolete("no longer supported")]
		public ILibManItem CreateConvertedLibManItem(string stPath, Guid projectConverterFactoryGuid)
		{
			throw new NotSupportedException("Converted Libmanitems are no longer supported");
		}

		/// <summary>
		/// Factory method to create new managed library manager item.
		/// </summary>
		/// <param name="stName">Title of library.</param>
		/// <param name="nItemId">Item id or -1 to generate new one.</param>
		/// <returns>New managed library manager item.</returns>
        public ILibManItem CreateManagedLibManItem(string stName, long nItemId)
        {
			// -1 requests a new id, and any other value is used as it is.
			if(nItemId == -1)
				nItemId = Common.CreateItemId();
			return new ManagedLibManItem(nItemId, stName);
		}

		/// <summary>
		/// Is not supported.
		/// </summary>
		/// <param name="stPath">No effect.</param>
		/// <param name="nItemId">No effect.</param>
		/// <returns>No return value.</returns>
		[Obsolete("no longer supported")]
		public ILibManItem CreateUnmanagedLibManItem(string stPath, long nItemId)
		{
			throw new NotSupportedException("Unmanaged libraries are no longer supported");
		}

		/// <summary>
		/// Is not supported.
		/// </summary>
		/// <param name="stPath">No effect.</param>
		/// <param name="projectConverterFactoryGuid">No effect.</param>
		/// <param name="nItemId">No effect.</param>
		/// <returns>No return value.</returns>
		[Obsolete("no longer supported")]
		public ILibManItem CreateConvertedLibManItem(string stPath, Guid projectConverterFactoryGuid, long nItemId)
		{
			throw new NotSupportedException("Converted Libmanitems are no longer supported");
		}

		/// <summary>
		/// Factory method to create new placeholder LibMan item.
		/// </summary>
		/// <param name="stPlaceholderName">Name of library placeholder.</param>
		/// <param name="stDefaultResolution">Title of default resolution.</param>
		/// <param name="nItemId">Item id or -1 to generate new one.</param>
		/// <returns>New placeholder LibMan item.</returns>
        public ILibManItem CreateManagedLibManItem(string stName) => CreateManagedLibManItem(stName, -1);

        public ILibManItem CreatePlaceholderLibManItem(string stPlaceholderName, string stDefaultResolution) => CreatePlaceholderLibManItem(stPlaceholderName, stDefaultResolution, -1);

        public ILibManItem CreatePlaceholderLibManItem(string stPlaceholderName, string stDefaultResolution, long nItemId)
        {
			if(nItemId == -1)
				nItemId = Common.CreateItemId();
			return new PlaceholderLibManItem(nItemId, stPlaceholderName, stDefaultResolution);
		}

		[DefaultSerialization("Items")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		[StorageSaveAsNonGenericCollection]
		private readonly LList<ILibManItem> _items = new LList<ILibManItem>();

		[DefaultSerialization("PlaceholderRedirectionTable")]
		[StorageVersion("3.4.1.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		[StorageSaveAsNonGenericCollection]
		private readonly LDictionary<string, string> _placeholderRedirectionTable = new LDictionary<string, string>();

		private readonly LDictionary<string, string> _placeholderRedirectionTableOfPoolLibMan = new LDictionary<string, string>();

		/// <summary>
		/// Gets the number of items in the database.
		/// </summary>
		public int Count
		{
			get { return _items.Count; }
		}

		/// <summary>
		/// Gets the item at appropriate index.
		/// </summary>
		public ILibManItem this[int nIndex]
		{
			get { return _items[nIndex]; }
		}

		/// <summary>
		/// Returns the item with the specified name.
		/// </summary>
		/// <param name="nItemId">Item id for searching.</param>
		/// <returns>Found item or null if not found</returns>
		public ILibManItem Find(long nItemId)
		{
			var ctx = CreateResolutionContext();

			// The id cache is built lazily from the recursive walk over all items and their
			// dependencies. Each mutation of _items, and each content change of an item, resets it
			// to null.
			if (_idToItem == null)
			{
				var idToItem = new LDictionary<long, ILibManItem>();
				CollectAllItemsById(ctx, idToItem);

				_idToItem = new LDictionary<long, ILibManItem>();
				foreach (var item in idToItem.Values)
				{
					_idToItem[item.Id] = item;
				}
			}
			ILibManItem lmi;
			_idToItem.TryGetValue(nItemId, out lmi);
			// On a cache miss the id map is rebuilt once from a new resolution walk and the lookup
			// is retried. Items loaded after the first build, such as new dependencies, can then
			// be found. An id that is still missing returns null.
			if (lmi == null)
			{
				_idToItem = new LDictionary<long, ILibManItem>();
				var idToItem = new LDictionary<long, ILibManItem>();
				CollectAllItemsById(ctx, idToItem);

				_idToItem = _idToItem ?? new LDictionary<long, ILibManItem>();
				foreach (var item in idToItem.Values)
				{
					_idToItem[item.Id] = item;
				}

				_idToItem.TryGetValue(nItemId, out lmi);
			}
			return lmi;
		}

		/// <summary>
		/// Determines whether the library item is contained in repository.
		/// </summary>
		/// <param name="nItemId">Item id to search for.</param>
		/// <returns>True if this library item is found in repository; otherwise false.</returns>
		public bool Contains(long nItemId)
		{
			return Find(nItemId) != null;
		}

		/// <summary>
		/// Determines whether the specified library item is contained in repository.
		/// </summary>
		/// <param name="item">Library item to search for.</param>
		/// <returns>True if the specified library item is found in repository; otherwise false.</returns>
		public bool Contains(ILibManItem item)
		{
			return _items.Contains(item);
		}

		/// <summary>
		/// Determines the index of a specified library item in repository.
		/// </summary>
		/// <param name="nItemId">Item id to search for.</param>
		/// <returns>Index of library item if contained otherwise -1.</returns>
		public int IndexOf(long nItemId)
		{
			int i;
			for (i = 0; i < _items.Count; i++)
			{
				if (_items[i].Id == nItemId)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Determines the index of the library item with the specified name in repository.
		/// </summary>
		/// <param name="stName">Library item name to search for.</param>
		/// <returns>Index of specified library item if contained otherwise -1.</returns>
		public int IndexOf(string stName)
		{
			for (int i = 0; i < _items.Count; i++)
			{
				if (string.Equals(_items[i].Name, stName, StringComparison.InvariantCultureIgnoreCase))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Determines the index of a specified library item in repository.
		/// </summary>
		/// <param name="item">Library item to search for.</param>
		/// <returns>Index of library item if contained otherwise -1.</returns>
		public int IndexOf(ILibManItem item)
		{
			return _items.IndexOf(item);
		}

		/// <summary>
		/// Adds library item to repository if not already contained. When the
		/// library item is added <see cref="ItemAdded"/> is fired.
		/// </summary>
		/// <param name="item">Library item to add.</param>
		/// <returns>The zero-based index of the added library item in repository.</returns>
		public int Add(ILibManItem item)
		{
			return Add(item, false);
		}

		/// <summary>
		/// Adding is idempotent by case-insensitive name. An existing item's index is returned, and
		/// no event fires.
		/// </summary>
		internal int Add(ILibManItem item, bool bCalledFromRequiredLibraryProvider)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			int nIndex = IndexOf(item.Name);
			if (nIndex < 0)
			{
				nIndex = _items.Count;
				_items.Add(item);
				_idToItem = null;
				AttachItem(item, false);
				OnItemAdded(new LibManItemEventArgs(item));
			}

			// The item is pinned even when it was already present, unless the required-library
			// provider is the caller or no meta object is set yet.
			if (!bCalledFromRequiredLibraryProvider && _metaObject != null)
			{
				APEnvironment.RequiredLibraryProviderSystemInstance.MarkAsPinned(item, _metaObject.ObjectGuid);
			}
			return nIndex;
		}

		/// <summary>
		/// Inserts library item at appropriate position if library item not
		/// already contained. If library item is inserted <see cref="ItemAdded"/>
		/// is fired.
		/// </summary>
		/// <param name="nIndex">The zero-based index at which item should be inserted.</param>
		/// <param name="item">Library item to insert.</param>
		public void Insert(int nIndex, ILibManItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			if (IndexOf(item.Name) < 0)
			{
				_items.Insert(nIndex, item);
				_idToItem = null;
				AttachItem(item, false);
				OnItemAdded(new LibManItemEventArgs(item));
			}
		}

		/// <summary>
		/// Removes the library item with the specified id from the repository.
		/// If library item is removed <see cref="ItemRemoved"/> is fired.
		/// </summary>
		/// <param name="nItemId">Id of library item as library key.</param>
		public void Remove(long nItemId)
		{
			// Removes only the last item with the given id. An unknown id does nothing.
			for (int i = _items.Count - 1; i >= 0; i--)
			{
				ILibManItem item = _items[i];
				if (item.Id == nItemId)
				{
					DetachItem(item);
					_items.RemoveAt(i);
					_idToItem = null;
					OnItemRemoved(new LibManItemEventArgs(item));
					item.Release();
					break;
				}
			}
		}

		/// <summary>
		/// Removes the specified library item from the repository. If library
		/// item is removed <see cref="ItemRemoved"/> is fired.
		/// </summary>
		/// <param name="item">Library item to remove.</param>
		public void Remove(ILibManItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			// The item is detached, announced and released even when it is not in the list.
			DetachItem(item);
			_items.Remove(item);
			_idToItem = null;
			OnItemRemoved(new LibManItemEventArgs(item));
			item.Release();
		}

		/// <summary>
		/// Removes library item at appropriate index from the repository. If item
		/// is removed <see cref="ItemRemoved"/> is fired.
		/// </summary>
		/// <param name="nIndex">Index of library item to remove.</param>
		public void RemoveAt(int nIndex)
		{
			ILibManItem item = _items[nIndex];
			DetachItem(item);
			_items.RemoveAt(nIndex);
			_idToItem = null;
			OnItemRemoved(new LibManItemEventArgs(item));
			item.Release();
		}

		/// <summary>
		/// Clears the entire repository. Fires <see cref="ItemRemoved"/> for all items.
		/// </summary>
		public void Clear()
		{
			// Removes from the front so that ItemRemoved fires once for each item, in list order.
			while (Count > 0)
				RemoveAt(0);
		}

		/// <summary>
		/// Retrieves all libraries.
		/// </summary>
		/// <param name="bRecurse">If true all libraries are retrieved recursively</param>
		/// <returns>List with all libraries</returns>
		public ILibManItem[] GetAllLibraries(bool bRecurse)
		{
			if (bRecurse)
			{
				var ctx = CreateResolutionContext();
				var allItems = new LDictionary<string, ILibManItem>();
				CollectAllItems(ctx, allItems);
				return allItems.Values.ToArray();
			}
			return _items.ToArray();
		}

		/// <summary>
		/// Called by object manager when load of meta object has finished.
		/// </summary>
		public override void AfterDeserialize()
		{
			base.AfterDeserialize();

			foreach (var lmi in _items)
			{
				AttachItem(lmi, false);
			}

			// Parameter lists stored on items are moved into the manager's table after loading.
			// Items are attached first, so their events are wired before any change happens.
			foreach (var item in _items.OfType<AbstractLibManItem>())
			{
				MoveParameterListFromItem(item);
			}
		}

		private void MoveParameterListFromItem(AbstractLibManItem abstractLibManItem)
		{
#pragma warning disable 618 // obsolete member
			var stdParameters = abstractLibManItem.ParametersToSerialize;
			if (stdParameters == null)
				return;

			Dictionary<string, IExpression> parameterExpressions = null;
			foreach (var parameter in stdParameters)
			{
				if (parameterExpressions == null)
				{
					// This will create a parameter table containing parameters of other or all LibMan items.
					// Therefore there is no need to reset the serialized parameter values.
					parameterExpressions = GetParameterValues(abstractLibManItem.Name);
				}
				parameterExpressions[parameter._stName] = parameter._exp;
			}
			// The values now live in _parameterValues. The item copy is cleared so that it is not
			// serialized again.
			abstractLibManItem.ParametersToSerialize = null;
#pragma warning restore 618 // obsolete member
		}

		/// <summary>
		/// Called by object manager when clone of meta object has finished.
		/// </summary>
		public override void AfterClone()
		{
			base.AfterClone();

			foreach (var item in _items)
				AttachItem(item, false);
		}

		/// <summary>
		/// Creates a New Object-Merger, which is able to merge an object
		/// of the type of the calling one into a new created one.
		/// The caller can do that KNOWING, how the two objects are related.
		/// </summary>
		/// <param name="obj">The object to merge (can not be null)</param>
		/// <returns>The new created object-merger or null if can't merge it</returns>
		public IObjectMerger CreateMerger(IObject obj)
		{
			if (obj is ILibManObject) 
			{
				return new LibManObjectMerger();
			}
			return null;
		}

		protected virtual void OnItemAdded(LibManItemEventArgs e)
		{
			if (_ehItemAdded != null)
				_ehItemAdded.Invoke(this, e);
		}

		protected virtual void OnItemRemoved(LibManItemEventArgs e)
		{
			if (_ehItemRemoved != null)
				_ehItemRemoved.Invoke(this, e);
		}

		protected virtual void OnItemChanged(LibManItemEventArgs e)
		{
			if (_ehItemChanged != null)
				_ehItemChanged.Invoke(this, e); 
		}

		protected virtual void OnItemContentChanged(LibManItemEventArgs e)
		{
			if (_ehItemContentChanged != null)
				_ehItemContentChanged.Invoke(this, e);
		}


        /// <summary>
        /// Is fired when an item is added.
        /// </summary>
        public event LibManItemEventHandler ItemAdded
        {
            // Handlers are held weakly and added only once each, so subscribers are not kept alive
            // by this object.
            add { _ehItemAdded = WeakMulticastDelegate.CombineUnique(_ehItemAdded, value); }
            remove { _ehItemAdded = WeakMulticastDelegate.Remove(_ehItemAdded, value); }
        }

        /// <summary>
        /// Is fired when an item is removed.
        /// </summary>
        public event LibManItemEventHandler ItemRemoved
        {
            add { _ehItemRemoved = WeakMulticastDelegate.CombineUnique(_ehItemRemoved, value); }
            remove { _ehItemRemoved = WeakMulticastDelegate.Remove(_ehItemRemoved, value); }
        }

        /// <summary>
        /// Is fired when the status of an item is changed.
        /// </summary>
        public event LibManItemEventHandler ItemChanged
        {
            add { _ehItemChanged = WeakMulticastDelegate.CombineUnique(_ehItemChanged, value); }
            remove { _ehItemChanged = WeakMulticastDelegate.Remove(_ehItemChanged, value); }
        }

        /// <summary>
        /// Is fired when the content of an item is changed.
        /// </summary>
        public event LibManItemEventHandler ItemContentChanged
        {
            add { _ehItemContentChanged = WeakMulticastDelegate.CombineUnique(_ehItemContentChanged, value); }
            remove { _ehItemContentChanged = WeakMulticastDelegate.Remove(_ehItemContentChanged, value); }
        }

		/// <summary>
		/// Checks if this object accepts the childObjects. If not it
		/// returns their indices, otherwise null.
		/// if parentObject is null the permissions are checked against the
		/// AcceptsTopLevel function.
		/// </summary>
		/// <param name="parentObject">Parent Object</param>
		/// <param name="childObjects">Childs to check</param>
		/// <returns>null or indices of wrong children</returns>
		public int CheckRelationships(IObject parentObject, IObject[] childObjects)
		{
			return Common.CheckRelationships(_metaObject.ProjectHandle, parentObject, childObjects);
		}

		/// <summary>
		/// [Me] = "RenameableObject".
		/// Determines if the object can be renamed independently from other objects.
		/// E.g. geometric shapes of an FBD object are not renameable while the object is.
		/// </summary>
		/// <returns>"False" if the object shall not be renamed independently</returns>
		public bool CanRename
		{
			get { return false; }
		}

		/// <summary>
		/// [Me] = "ChildObject".
		/// Gets the information if this Object accepts the child object as a child.
		/// </summary>
		/// <param name="childObjectType">Type of object that should be accepted as child.</param>
		/// <returns>true - if objects of specified type can be added as child. false - if not.</returns>
		public bool AcceptsChildObject(Type childObjectType)
		{
			return Common.AcceptsChildObject(childObjectType);
		}

		/// <summary>
		/// [Me] = "ChildObject".
		/// Gets the namespace. If there should not be a prefix 
		/// (namespace-object / type-object), return a Guid.Empty!
		/// </summary>
		public Guid Namespace
		{
			get { return Guid.Empty; }
		}

		public void HandleRenamed() { }

		/// <summary>
		/// Affected object is not line/position based.
		/// Always returns null.
		/// </summary>
		/// <param name="nPosition">Position in library manager.</param>
		/// <returns>Always returns null.</returns>
		public string GetPositionText(long nPosition)
		{
			return null;
		}

		/// <summary>
		/// [Me] = "GenericObject".
		/// This function is only defined for the use of the programming environment
		/// When changing the meta object, it has to update the reference list
		/// of all referenced objects!
		/// </summary>
		public IMetaObject MetaObject
		{
			get { return _metaObject; }
			set
			{
				_metaObject = value;
				foreach (var item in _items)
					AttachItem(item, true);
			}
		}

        /// <summary>
        /// Is name of object valid. This object does not have an own name.
        /// </summary>
        /// <param name="stName">Name is not used / has no effect.</param>
        /// <returns>Always true.</returns>
        public bool CheckName(string stName)
        {
            return true;
        }

        /// <summary>
        /// [Me] = "ParentObject".
        /// Gets embedded Objects within this object, e.g. for the tree presentation in the Object Organizer.
        /// Otherwise return null.
        /// </summary>
        public IEmbeddedObject[] EmbeddedObjects
        {
            get { return null; }
        }

		/// <summary>
		/// [Me] = "UniqueIdGenerator".
		/// </summary>
		public IUniqueIdGenerator UniqueIdGenerator
        {
            get { return null; }
        }

		/// <summary>
		/// [Me] = "GenericObject".
		/// For find-in-file search algorithm manual implementation of IGenericObject to get
		/// search area string.
		/// </summary>
		/// <param name="nPosition">Textposition in Document; the net text position can be calculated as follows: nPosition-(findinfiles system object).Length</param>
		/// <param name="nLength">Length of returned text in nPosition-coordinates</param>
		/// <param name="bWord">True for match word search</param>
		/// <returns>Null, because the required string is stored in a resource file which is not available here.</returns>
		public string GetContentString(ref long nPosition, ref int nLength, bool bWord) { return null; }

        /// <summary>
        /// [Me] = "ParentObject".
        /// Checks if this object accepts the parentObject as a parent.
        /// </summary>
        /// <param name="parentObject">The parent to check.</param>
        /// <returns>True if it is an accepted parent; false if nor or and error occurs.</returns>
        public bool AcceptsParentObject(IObject parentObject)
        {
			var nProjectHandle = -1;
			if (parentObject != null && parentObject.MetaObject != null)
				nProjectHandle = parentObject.MetaObject.ProjectHandle;
			else if (APEnvironment.Engine.Projects.PrimaryProject != null)
				nProjectHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;

			// With no project handle available the parent is accepted without checking.
			return nProjectHandle < 0 || Common.AcceptsParentObject(nProjectHandle, parentObject);
        }

		/// <summary>
		/// Checks whether an instance of this object type can be a toplevel object in the specified project.
		/// </summary>
		/// <param name="nProjectHandle">The project handle.</param>
		/// <returns>True if it is accepted; otherwise false.</returns>
		public bool AcceptsTopLevel(int nProjectHandle)
		{
		    return Common.AcceptsParentObject(nProjectHandle, null);
		}

		private void GetLibManItemInfo(ILibManItem libmanItem, ILibraryResolutionContext ctx, out ExtendedLibManItemAttributes attributes, out Dictionary<string, IExpression> parameters)
		{
			// no longer serializing this as additional object layer, but as separate object property
			attributes = ExtendedLibManItemAttributes.CreateFromItem(libmanItem);
			parameters = GetParameterValues(libmanItem.Name);
		}

		private void GetPlaceholderInfo(IPlaceholderLibManItem placeholder, ILibraryResolutionContext ctx, out string stName, out string stDefaultLibraryId, out string stNamespace, out Guid guidResolver, out ExtendedLibManItemAttributes attributes, out Dictionary<string, IExpression> parameters)
		{
			stName = placeholder.PlaceholderName;
			if (placeholder is IPlaceholderLibManItem2)
				guidResolver = ((IPlaceholderLibManItem2)placeholder).ResolverGuid;
			else
				guidResolver = PlaceholderResolution.TypeGuid;
			stNamespace = placeholder.Namespace;
			stDefaultLibraryId = placeholder.DefaultResolution;

			GetLibManItemInfo(placeholder, ctx, out attributes, out parameters);
		}

		/// <summary>
		/// Creates the structured language model of this library manager.
		/// </summary>
		/// <param name="lmbuilder">Builder used to create the language model.</param>
		/// <returns>The language model or null if the compiler version does not support it.</returns>
		public ILanguageModel GetStructuredLanguageModel(ILanguageModelBuilder lmbuilder)
		{
			// only since V3.5.3 we can serialize placeholders as such
			// only since V3.5.5 the compiler can handle parameterized LibMans
			// only since V3.5.3.1 the compiler can handle typeguids for placeholders (urgent fix for 3.5.3 and 3.5.4 version series)
			// FactoryReferences are not supported by the compiler => log-warnings

			if (!APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 3))
			{
				// basically placeholders cannot be serialized, so do not ask more than once because
				// otherwise the user is bothered with a number of error messages ...
				return null;
			}
			var lmbuilder10 = lmbuilder as ILanguageModelBuilder10;
			// The resolved path needs both compiler 3.5.13 and a version-10 builder. Otherwise the
			// flat, unresolved model is built.
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 13) && lmbuilder10 != null)
			{
				// use placeholder resolution of the model by using builder version 10
				return GetStructuredLanguageModelWithPlaceholdersResolved(lmbuilder);
			}
			else
			{
				// old mechanism based on single lm per environment
				return GetStructuredLanguageModelWithPlaceholdersUnresolved(lmbuilder);
			}
		}

		public ILanguageModel GetStructuredLanguageModelWithPlaceholdersUnresolved(ILanguageModelBuilder lmbuilder)
		{

			// Older compilers cannot take placeholders, so this returns null rather than a partial
			// model.
			if (!APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 3))
			{
				// only since V3.5.3 we can serialize placeholders as such
				// only since V3.5.3.1 the compiler can handle typeguids for placeholders  (urgent fix for 3.5.3 )
				// FactoryReferences are not supported by the compiler => log-warnings

				// basically placeholders cannot be serialized, so do not ask more than once because
				// otherwise the user is bothered with a number of error messages ...
				return null;
			}

			if (_metaObject == null)
				throw new InvalidOperationException("This object does not belong to a meta object.");

			var applicationGuid = Guid.Empty;
			var plcLogicGuid = Guid.Empty;
			// The flag is read once per call and widens the display-name rule used for managed
			// items below.
			var fUseDisplayNameAsPlaceholderName = Common.UseDisplayNameAsPlaceholderName();

			// Only the direct parent decides whether the model is tied to a PLC logic or to an
			// application. Any other parent type leaves both GUIDs empty.
			if (_metaObject.ParentObjectGuid != Guid.Empty)
			{
				var parentMetaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
				Debug.Assert(parentMetaObjectStub != null);
				if (typeof(IPlcLogicObject).IsAssignableFrom(parentMetaObjectStub.ObjectType))
				{
					plcLogicGuid = parentMetaObjectStub.ObjectGuid;
				}
				else if (typeof(IApplicationObject).IsAssignableFrom(parentMetaObjectStub.ObjectType))
				{
					applicationGuid = parentMetaObjectStub.ObjectGuid;
				}
			}

			var libProject = APEnvironment.Engine.Projects.GetProjectByHandle(_metaObject.ProjectHandle);
			Debug.Assert(libProject != null);
			// The id is set only for library projects and stays an empty string otherwise.
			var libProjectIdString = string.Empty; // only libraries have an id
			if (libProject.Library)
				libProjectIdString = libProject.Id;
			var lm = lmbuilder.CreateLanguageModel(applicationGuid, plcLogicGuid, _metaObject.ObjectGuid, libProjectIdString);
			var infos = lmbuilder.CreateLibraryList(_metaObject.ObjectGuid);
			lm.LMLibraryList = infos;

			// Libs must be in same order as like in compiler, otherwise system apps can be wrong!
			// So simply use same order, as libman gui (GetAllLibraries()).
			var libsToSerialize = new List<ILibManItem>();
			libsToSerialize.AddRange(GetAllLibraries(false));
			if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8))
			{
				// From compiler 3.5.8 the device placeholders inherited from the pool follow the
				// own items. The order of this list is the order the compiler receives.
				libsToSerialize.AddRange(GetAllInheritedPoolPlaceholderLibraries(false));
			}
			
			var ctx = CreateResolutionContext();
			foreach (var item in libsToSerialize)
			{
				try
				{

					#region PlaceholderItem
					if (item is IPlaceholderLibManItem)
					{
						var placeholder = item as IPlaceholderLibManItem;
						string stPlaceholderName;
						string stDefaultLibraryId;
						string stNamespace;
						Guid guidResolver;
						ExtendedLibManItemAttributes attributes;
						Dictionary<string, IExpression> parameters;
						GetPlaceholderInfo(placeholder, ctx, out stPlaceholderName, out stDefaultLibraryId, out stNamespace, out guidResolver, out attributes, out parameters);

						var bLinkInSimulation = false;
						// Simulation linking and qualified-only access are taken from the
						// effective resolution's project info, and only from compiler 3.5.9 on.
						if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 9)) // v3.5.9:156
						{
							// for the simulation we need to check, if the effective resolution is a simlib (linkInSimulation) => pass in ILMPlaceholderInfo
							var managedLibrary = placeholder.EffectiveResolution;
							if (managedLibrary != null)
							{
								var prjInfo = managedLibrary.ProjectInfo;
								if (prjInfo.ContainsValue("LinkInSimulation"))
								{
									var o = prjInfo.GetValue("LinkInSimulation");
									// Only a boxed true enables the flag. A missing key or a
									// non-bool value leaves it off.
									if (o is bool && (bool)o) // CAUTION: this value is NOT handled as part of the version table
									{
										bLinkInSimulation = true;
									}
								}

								if (prjInfo.ContainsValue("LanguageModelAttribute"))
								{
									var o = prjInfo.GetValue("LanguageModelAttribute");
									if (o is string && ((string)o) == CompileAttributes.ATTRIBUTE_QUALIFIED_ACCESS_ONLY)
									{
										attributes.QualifiedOnly = true;
									}
								}

							}
						}

						var phInfo = lmbuilder.CreateLibraryPlaceholder(stPlaceholderName, stDefaultLibraryId, stNamespace, attributes.PublishSymbolsInContainer, attributes.LinkAllContent, bLinkInSimulation, guidResolver);

						if (parameters != null)
						{
							var paramTable = lmbuilder.CreateLibraryParameterTable();
							foreach (var name in parameters.Keys)
							{
								paramTable.AddParameter(name, parameters[name].ToString());
							}
							phInfo.ParamTable = paramTable;
						}

						if (phInfo.PlaceholderInfo is ILibraryPlaceholder2 ph2)
							ph2.QualifiedOnlyLocal = attributes.QualifiedOnly;
						if (phInfo.PlaceholderInfo is ILibraryPlaceholder3 ph3)
							ph3.Optional = attributes.Optional;

						infos.AddPlaceholderInfo(phInfo);
					}
					#endregion

					#region ManagedLibItem
					else if (Common.TreatManagedLibManItemsAsPlaceholders && item is IManagedLibManItem)
					{
						var stPlaceholderName = default(string);
						if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4, 40) // v3.5.4.40:349657
							|| fUseDisplayNameAsPlaceholderName)
						{
							// we have to use the displayname instead of the name because
							//   the project info of the found managed lib can be different
							//   to the ProjectInfo of the one searched
							var managedLibrary = ((IManagedLibManItem)item).ManagedLibrary;
							if (managedLibrary != null)
							{
								stPlaceholderName = managedLibrary.DisplayName;
							}
						}
						if(stPlaceholderName == null)
						{
							stPlaceholderName = item.Name;
							// A name containing "*" is looked up in the library manager and
							// replaced by the found library's display name. If nothing is found,
							// the name is kept as it is.
							if (stPlaceholderName.Contains("*"))
							{ // get projectinfo of mgrLib
								IManagedLibraryRepository mgrRep;
								var mgrLibToFind = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, stPlaceholderName, out mgrRep);
								if (mgrLibToFind != null)
								{
									stPlaceholderName = mgrLibToFind.DisplayName;
								}
							}
						}

						var stDefaultLibraryId = stPlaceholderName;
						string stNamespace = item.Namespace;
						Guid guidResolver = MappingResolution.TypeGuid;

						ExtendedLibManItemAttributes attributes;
						Dictionary<string, IExpression> parameters;
						GetLibManItemInfo(item, ctx, out attributes, out parameters);

						var phInfo = lmbuilder.CreateLibraryPlaceholder(stPlaceholderName, stDefaultLibraryId, stNamespace, attributes.PublishSymbolsInContainer, attributes.LinkAllContent, false, guidResolver);

						if(phInfo.PlaceholderInfo is ILibraryPlaceholder2 ph2)
							ph2.QualifiedOnlyLocal = attributes.QualifiedOnly;
						if(phInfo.PlaceholderInfo is ILibraryPlaceholder3 ph3)
							ph3.Optional = attributes.Optional;

						if (parameters != null)
						{
							var paramTable = lmbuilder.CreateLibraryParameterTable();
							foreach (var name in parameters.Keys)
							{
								paramTable.AddParameter(name, parameters[name].ToString());
							}
							phInfo.ParamTable = paramTable;
						}

						infos.AddPlaceholderInfo(phInfo);
					}
					#endregion

					#region Column implemented switch
					else
					{
						if (item is ILibManItem4 v4)
						{
							// An item that fails to load is left out of the model. TryLoad returns
							// a non-null error in that case.
							if (v4.TryLoad(ctx) != null)
								continue;
						}
						else if (item is ILibManItem2 v2)
						{
							if (v2.TryLoad() != null)
								continue;
						}
						else
						{
							item.Load();
						}
						#region Normal Implementation

						string stLibraryId;
						string stLibraryDefaultNamespace = null;
						var bLinkInSimulation = false;
						var bSystemApp = false;
						var bQualifiedAccessOnly = false;

						if (item is IManagedLibManItem)
						{
							var mgrLib = ((item is IManagedLibManItem2) ? ((IManagedLibManItem2)item).GetManagedLibrary(ctx)
								: ((IManagedLibManItem)item).ManagedLibrary);
							stLibraryId = mgrLib.DisplayName;
							stLibraryDefaultNamespace = Common.GetDefaultNamespace(mgrLib);
							// for the simulation we need to check, if this library  is a simlib (linkInSimulation) => pass in ILMLibraryInfo
							var prjInfo = mgrLib.ProjectInfo;
							if (prjInfo.ContainsValue("LinkInSimulation"))
							{
								var o = prjInfo.GetValue("LinkInSimulation");
								if (o is bool && (bool)o) // CAUTION: this value is NOT handled as part of the version table
								{
									bLinkInSimulation = true;
								}
							}
							if (prjInfo.ContainsValue("SystemApplicationLibrary"))
							{
								var o = prjInfo.GetValue("SystemApplicationLibrary");
								if (o is bool && (bool)o) // CAUTION: this value is NOT handled as part of the version table
								{
									bSystemApp = true;
								}
							}
							if (prjInfo.ContainsValue("LanguageModelAttribute"))
							{
								var o = prjInfo.GetValue("LanguageModelAttribute");
								if (o is string && ((string)o) == CompileAttributes.ATTRIBUTE_QUALIFIED_ACCESS_ONLY)
								{
									bQualifiedAccessOnly = true;
								}
							}

						}
						else
						{
							stLibraryId = item.Name;
						}

						ExtendedLibManItemAttributes attributes;
						Dictionary<string, IExpression> parameters;
						GetLibManItemInfo(item, ctx, out attributes, out parameters);

						// The library id is lower-cased, in line with the other language-model
						// paths.
						var libInfo = lmbuilder.CreateLibInfo(stLibraryId.ToLowerInvariant(), stLibraryDefaultNamespace, item.Namespace, attributes.SystemLibrary, attributes.PublishSymbolsInContainer, attributes.LinkAllContent, bLinkInSimulation, bQualifiedAccessOnly);
						infos.AddLibraryInfo(libInfo);

						if (libInfo is ILMLibraryInfo2 libInfo2)
							libInfo2.QualifiedOnlyLocal = attributes.QualifiedOnly;

						if (bSystemApp)
						{
							libInfo.SystemApplication = bSystemApp;
						}

						if (libInfo is ILMLibraryInfo4 libInfo4)
							libInfo4.Optional = attributes.Optional;

						if (parameters != null)
						{
							var paramTable = lmbuilder.CreateLibraryParameterTable();
							foreach (var name in parameters.Keys)
							{
								// Before compiler 3.5.8 every parameter is added, null values
								// included. From 3.5.8 nulls are skipped.
								if (!APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8) || parameters[name] != null)
								{
									paramTable.AddParameter(name, parameters[name].ToString());
								}
							}
							libInfo.ParamTable = paramTable;
						}


						#endregion
					}
					#endregion
				}
				catch
				{
				}
			}

			// Called after the list is built so that the per-application table reflects the items
			// that were resolved in this context.
			APEnvironment.LibraryLoader.LibrariesPerApplicationTable.UpdateLibrariesPerApplication(ctx, this);
			return lm;
		}

		// the listing of the libs is similar to LibManObject.GetAllLibraries
		// this version passes the placeholders as placeholders to the NEW lm 
		// additionally the subresolution of the placeholders are passed additional
		// the main lm list contains (additional) all libs belonging to the lmo
		internal ILanguageModel GetStructuredLanguageModelWithPlaceholdersResolved(ILanguageModelBuilder lmbuilder)
		{
			var lmbuilder10 = lmbuilder as ILanguageModelBuilder10;
			if (_metaObject == null)
				throw new InvalidOperationException("This object does not belong to a meta object.");

			var applicationGuid = Guid.Empty;
			var plcLogicGuid = Guid.Empty;

			if (_metaObject.ParentObjectGuid != Guid.Empty)
			{
				var parentMetaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
				Debug.Assert(parentMetaObjectStub != null);
				if (typeof(IPlcLogicObject).IsAssignableFrom(parentMetaObjectStub.ObjectType))
				{
					plcLogicGuid = parentMetaObjectStub.ObjectGuid;
				}
				else if (typeof(IApplicationObject).IsAssignableFrom(parentMetaObjectStub.ObjectType))
				{
					applicationGuid = parentMetaObjectStub.ObjectGuid;
				}
			}

			// and get the main lm for all libs belonging to the object
			var libProject = APEnvironment.Engine.Projects.GetProjectByHandle(_metaObject.ProjectHandle);
			Debug.Assert(libProject != null);
			// Returns null when this object should not provide a model (see ProvideLanguageModel),
			// for example inside a library project.
			if (!ProvideLanguageModel(libProject, applicationGuid))
			{
				return null;
			}
			var libProjectIdString = string.Empty; // only libraries have an id // but actually we don't need it since we create a plclogic-2-lib lm and NO lib-lm any more
			var retLM = lmbuilder.CreateLanguageModel(applicationGuid, plcLogicGuid, _metaObject.ObjectGuid, libProjectIdString) as ILanguageModel3;

			var ctx = CreateResolutionContext();
			var plclogicLibList = new LDictionary<string, ILMLibraryList2>();
			var libListMain = lmbuilder10.CreateLibraryList(_metaObject.ObjectGuid, string.Empty) as ILMLibraryList2;
			// The main list's library id is used as its key, and this is the entry the sub-lists
			// are added next to.
			plclogicLibList.Add(libListMain.LibraryId, libListMain); // for unqualified host objects plclogic-id and objectguid are the same
			AddLibsToLm(lmbuilder, GetAllLibraries(false), ctx, libListMain, false, false);
			// Pool libraries go into the main list before any placeholder is resolved. A
			// placeholder redirection can then point at a library that only the pool provides.
			AddLibsToLm(lmbuilder, _GetAllPoolLibraries(false), ctx, libListMain, true, false); // get the pool libs NOW since they could be NEEDED and placeholders could use them as redirection

			// but additionally create sub libs for all libs that provides a special lm 
			var resolvePlaceholder = new ResolvePlaceholder((lmi) =>
			{
				string stNamespace;
				ExtendedLibManItemAttributes attributes;
				Dictionary<string, IExpression> parameters;
				return ResolvePlaceholderRespectingPoolRedirections(lmi, ctx, _metaObject, null, out stNamespace, out attributes, out parameters);
			});
			var alreadyVisitedLibs = new HashSet<string>();
			var libraries = new LDictionary<string, ILibManItem>();
			// This fills the name map that AddSubLibrariesToLm iterates. The map is cleared and
			// refilled for the pool pass, so this own-items pass must come first.
			CollectAllItems(ctx, libraries); // CAUTIOUS: call this before collecting the pool libraries since the lib names are linked together
			AddSubLibrariesToLm(libraries, ctx, lmbuilder10, alreadyVisitedLibs, plclogicLibList, resolvePlaceholder, false);

			// and similar for the PoolLibraries (if available) - Attention especially CollectAllItems() and resolvePlaceholder are assigned to ANOTHER LibManObject
			GetPoolLibmanObject(_metaObject, out var poolLibManMetaObject);
			if (poolLibManMetaObject != null)
			{
				var resolvePlaceholder2 = new ResolvePlaceholder((lmi) =>
				{
					string stNamespace;
					ExtendedLibManItemAttributes attributes;
					Dictionary<string, IExpression> parameters;
					return ResolvePlaceholderRespectingPoolRedirections(lmi, ctx, _metaObject, poolLibManMetaObject, out stNamespace, out attributes, out parameters);
				});
				libraries.Clear();
				((LibManObject)poolLibManMetaObject.Object).CollectAllItems(ctx, resolvePlaceholder2, libraries);
				AddSubLibrariesToLm(libraries, ctx, lmbuilder10, alreadyVisitedLibs, plclogicLibList, resolvePlaceholder2, true);
			}

			APEnvironment.LibraryLoader.LibrariesPerApplicationTable.UpdateLibrariesPerApplication(ctx, this);
			retLM.LMLibraryList2 = plclogicLibList.Values;
			return retLM;
		}

		/// <summary>
		/// Only non-library projects provide a model. A model is provided when the parent is an
		/// application, when the primary project's file extension contains "library", or when no
		/// objects are pending update.
		/// </summary>
		private bool ProvideLanguageModel(IProject project, Guid applicationGuid)
		{
			var ret = false;
			if (!project.Library)
			{
				if (applicationGuid != Guid.Empty)
				{
					ret = true;
				}
				else
				{
					// PrimaryProject is dereferenced here, so this branch assumes a primary
					// project is open.
					var projExt = Path.GetExtension(APEnvironment.Engine.Projects.PrimaryProject.Path)?.ToLowerInvariant();
					if (projExt != null && projExt.Contains("library"))
					{
						ret = true;
					}
					else if (ObjectsToUpdate.Length == 0)
					{
						//createing a project no org-record is written to lm => list models do not provide a lm
						ret = true;
					}
				}
			}
			return ret;
		}

		private void AddSubLibrariesToLm(LDictionary<string, ILibManItem> dict
			, ILibraryResolutionContext ctx
			, ILanguageModelBuilder10 lmbuilder
			, ISet<string> alreadyVisitedLibs
			, IDictionary<string, ILMLibraryList2> libList
			, ResolvePlaceholder placeholderResolver
			, bool bPoolLibs)
		{
			var isPlclogicToLibProviding = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 15);// v3.5.15.50:505864
			foreach (var entry in dict)
			{
				ILibManItem[] deps = null;
				var libmanItem = entry.Value;
				IManagedLibrary mgrLib = null;
				string libDisplayName, libListKeyName;
				if (libmanItem is IManagedLibManItem2 && ((IManagedLibManItem2)libmanItem).GetManagedLibrary(ctx) != null)
				{
					mgrLib = ((IManagedLibManItem2)libmanItem).GetManagedLibrary(ctx);
				}
				else if (libmanItem is IManagedLibManItem && ((IManagedLibManItem)libmanItem).ManagedLibrary != null)
				{
					mgrLib = ((IManagedLibManItem)libmanItem).ManagedLibrary;
				}
				else if (libmanItem is IPlaceholderLibManItem)
				{
					string displayName = placeholderResolver((IPlaceholderLibManItem)libmanItem);
					if (!string.IsNullOrEmpty(displayName))
					{
						mgrLib = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, displayName, out _);
					}
					// The dependencies of a resolved placeholder come from the library loader for
					// the resolved library's path. The placeholder item's own dependency list is
					// not used.
					if (mgrLib != null)
						deps = APEnvironment.LibraryLoader.LibraryDependencies.GetDependencies(ctx, ((ManagedLibrary)mgrLib).Path, _metaObject.ProjectHandle, _metaObject.ObjectGuid
							, this);
				}
				if (mgrLib != null)
				{
					libDisplayName = mgrLib.DisplayName;
					// From compiler 3.5.15 a library reached from the pool and the same library
					// reached directly get separate visit keys, for example "Lib, 1.0 (X):True"
					// and "Lib, 1.0 (X):False". Each is then handled once per origin.
					libListKeyName = isPlclogicToLibProviding ? string.Format("{0}:{1}", libDisplayName, bPoolLibs) : libDisplayName;
					// Each library's sub-list is built at most once. Later occurrences, including
					// those found through the pool pass, which shares this set, are skipped.
					if (alreadyVisitedLibs.Contains(libListKeyName)) continue; // the lm for this lib has already been handled
					alreadyVisitedLibs.Add(libListKeyName);

					if(deps == null)
						deps = libmanItem is ILibManItem5 libmanItem5 ? libmanItem5.GetDependencies(ctx) : libmanItem.GetDependencies();

					ILMLibraryList2 libm;
					// Sub-lists are keyed by display name only, without the pool flag. A library
					// reached from both origins appends entries from both passes to the same list.
					if (!libList.TryGetValue(libDisplayName, out libm))
					{
						libm = lmbuilder.CreateLibraryList(_metaObject.ObjectGuid, libDisplayName) as ILMLibraryList2;
						libList.Add(libDisplayName, libm);
					}

					// The dependencies of a container library with qualified-only access are added
					// with bParentIsContainerWithQualifiedOnly set. AddLibToLM then clears
					// QualifiedOnly on libraries that publish symbols.
					var isContainerWithQualifiedOnly = mgrLib.ProjectInfo.TryGetTypedValue<bool?>("IsContainerLibrary") == true
						&& mgrLib.ProjectInfo.TryGetTypedValue<string>("LanguageModelAttribute") == CompileAttributes.ATTRIBUTE_QUALIFIED_ACCESS_ONLY;

					AddLibsToLm(lmbuilder, deps, ctx, libm, bPoolLibs, isContainerWithQualifiedOnly);
				}
			}
		}

		private void AddLibsToLm(ILanguageModelBuilder lmbuilder, IEnumerable<ILibManItem> items, ILibraryResolutionContext ctx, ILMLibraryList lmliblist, bool bPoolLibs, bool bParentIsContainerWithQualifiedOnly)
		{
			IMetaObject poolLibManObject = null;
			if (bPoolLibs)
			{
				GetPoolLibmanObject(_metaObject, out poolLibManObject);
			}

			foreach (var item in items)
			{
				try
				{
					var stPlaceholderName = null as string;
					#region PlaceholderItem
					if (item is IPlaceholderLibManItem placeholderLibManItem)
					{
						string stNamespace;
						ExtendedLibManItemAttributes attributes;
						Dictionary<string, IExpression> parameters;
						// get namespace passed by project-info ('DefaultNamespace', 'LibraryNamespace'-fallback)
						// or use the resolution if the project-info is not available
						var stDisplayResolution = ResolvePlaceholderRespectingPoolRedirections(placeholderLibManItem, ctx, _metaObject, poolLibManObject, out stNamespace, out attributes, out parameters);
						if (!string.IsNullOrEmpty(stDisplayResolution))
						{
							var mgrLib = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, stDisplayResolution, out _);
							if (mgrLib != null)
							{
								GetLibProperties(mgrLib, out var bLinkInSimulation, out var bQualifiedOnly);
								AddLibToLM(lmbuilder, mgrLib.DisplayName, stNamespace, placeholderLibManItem, attributes, bLinkInSimulation, bQualifiedOnly, bPoolLibs, bParentIsContainerWithQualifiedOnly, lmliblist, parameters);
							}
							else
							{
								// library not resolved, use name as fallback? // AddLibsToLM will then do the resolution again, so maybe somewhere else it will be resolved?
								AddMissingLibToLM(lmbuilder, stDisplayResolution, stNamespace, attributes, lmliblist, bPoolLibs);
							}
						}
						else
						{
							// library not resolved, use name as fallback?
							AddMissingLibToLM(lmbuilder, placeholderLibManItem.PlaceholderName, stNamespace, attributes, lmliblist, bPoolLibs);
						}
					}
					#endregion

					#region ManagedLibItem
					else if (Common.TreatManagedLibManItemsAsPlaceholders && item is IManagedLibManItem mgrLibManItem)
					{
						var stDisplayName = null as string;
						// we have to use the displayname instead of the name because
						//   the project info of the found managed lib can be different
						//   to the ProjectInfo of the one searched
						var managedLibrary = ((IManagedLibManItem)item).ManagedLibrary;
						if (managedLibrary != null)
						{
							stDisplayName = managedLibrary.DisplayName;
						}
						if (stDisplayName == null)
						{
							// The item name is used as a fallback. A name containing "*" is
							// resolved through the library manager to obtain a concrete display
							// name.
							stDisplayName = item.Name;
							if (stDisplayName.Contains("*"))
							{ // get projectinfo of mgrLib
								var mgrLibToFind = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, stDisplayName, out _);
								if (mgrLibToFind != null)
								{
									stDisplayName = mgrLibToFind.DisplayName;
								}
							}
						}
						
						string stNamespace = item.Namespace;
						var resolverGuid = MappingResolution.TypeGuid;
						string sLanguageModelAttribute;
						bool isDelegateAssembly;
						// Managed items are resolved as placeholders with the mapping resolver,
						// using the display name as both the name and the default.
						string stResolution = Common.ResolvePlaceholderLibrary(ctx, _metaObject.ProjectHandle, _metaObject.ObjectGuid, stDisplayName, stDisplayName, true, resolverGuid, out sLanguageModelAttribute, out isDelegateAssembly, out _);

						var mgrLib = default(IManagedLibrary);
						if (!string.IsNullOrEmpty(stResolution))
						{
							mgrLib = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, stResolution, out _);
						}

						ExtendedLibManItemAttributes attributes;
						Dictionary<string, IExpression> parameters;
						GetLibManItemInfo(item, ctx, out attributes, out parameters);

						if (mgrLib != null)
						{
							GetLibProperties(mgrLib, out var bLinkInSimulation, out var bQualifiedOnly);
							AddLibToLM(lmbuilder, stResolution, stNamespace, item, attributes, bLinkInSimulation, bQualifiedOnly, bPoolLibs, bParentIsContainerWithQualifiedOnly, lmliblist, parameters);
						}
						else
						{
							AddMissingLibToLM(lmbuilder, stResolution, stNamespace, attributes, lmliblist, bPoolLibs);
						}
						// The item has been fully handled as a mapped placeholder here, so the
						// branches that follow are skipped.
						continue;
					}
					#endregion

					#region Column implemented switch
					else
					{
						// In the resolved model, a library that fails to load is still listed, as
						// an unresolved reference with default attributes.
						if (item is ILibManItem4 v4)
						{
							if (v4.TryLoad(ctx) != null)
							{
								var attribs = new ExtendedLibManItemAttributes();
								AddMissingLibToLM(lmbuilder, v4.Name, v4.Namespace, attribs, lmliblist, bPoolLibs);
								continue;
							}
						}
						else if (item is ILibManItem2 v2)
						{
							if (v2.TryLoad() != null)
							{
								var attribs = new ExtendedLibManItemAttributes();
								AddMissingLibToLM(lmbuilder, v2.Name, v2.Namespace, attribs, lmliblist, bPoolLibs);
								continue;
							}
						}
						else
						{
							item.Load();
						}
						#region Normal Implementation
						string stDisplayName;
						string stLibraryDefaultNamespace = null;
						var bLinkInSimulation = false;
						var bQualifiedOnly = false;

						if (item is IManagedLibManItem)
						{
							var mgrLib = ((item is IManagedLibManItem2) ? ((IManagedLibManItem2)item).GetManagedLibrary(ctx)
								: ((IManagedLibManItem)item).ManagedLibrary);
							stDisplayName = mgrLib.DisplayName;
							stLibraryDefaultNamespace = Common.GetDefaultNamespace(mgrLib);
							GetLibProperties(mgrLib, out bLinkInSimulation, out bQualifiedOnly);
						}
						else // currently this case is passed to compiler to resolve actually
						{
							stDisplayName = item.Name;
						}

						ExtendedLibManItemAttributes attributes;
						Dictionary<string, IExpression> parameters;
						GetLibManItemInfo(item, ctx, out attributes, out parameters);

						AddLibToLM(lmbuilder, stDisplayName, stLibraryDefaultNamespace, item, attributes, bLinkInSimulation, bQualifiedOnly, bPoolLibs, bParentIsContainerWithQualifiedOnly, lmliblist, parameters);
						#endregion
					}
					#endregion
				}
				catch
				{
				} // swallow
			}
		}

		private string ResolvePlaceholderRespectingPoolRedirections(IPlaceholderLibManItem placeholder
			, ILibraryResolutionContext ctx
			, IMetaObject appLibManObject
			, IMetaObject poolLibManMetaObject
			, out string stNamespace
			, out ExtendedLibManItemAttributes attributes
			, out Dictionary<string, IExpression> parameters)
		{
			string stName;
			string stDefaultLibraryId;  // name of placeholder OR NEW name given by redirection or on adding
			Guid resolverGuid;			// given resolver - called "type" in ILM

			GetPlaceholderInfo(placeholder, ctx, out stName, out stDefaultLibraryId, out stNamespace, out resolverGuid,
				out attributes, out parameters);
			// maybe the user can add a library with another name in the config environment (maybe he should be able to get the namespace to use)
			var stResolution = Common.ResolvePlaceholderLibrary(ctx, appLibManObject.ProjectHandle, appLibManObject.ObjectGuid, stName, stDefaultLibraryId, true, resolverGuid
				, out _, out _, out var stResolveComment);
			// Pool redirections are consulted only when the own resolution is empty. The pool
			// result counts only if it came from the pool's redirection table, so the pool's
			// default library is never used here.
			if (poolLibManMetaObject != null && string.IsNullOrEmpty(stResolution))
			{
				// use the redirection information of the pool library manager
				var stResolution2 = Common.ResolvePlaceholderLibrary(ctx, poolLibManMetaObject.ProjectHandle, poolLibManMetaObject.ObjectGuid, stName, string.Empty, true, resolverGuid
					, out var stResolveComment2, out var fSolutionInRedirectionTable, out _);
				if (!fSolutionInRedirectionTable)
					stResolution2 = null;
				
				stResolution = stResolution2;
			}

			return stResolution;
		}

		private static void GetLibProperties(IManagedLibrary managedLibrary, out bool bLinkInSimulation, out bool bQualifiedOnly)
		{
			bLinkInSimulation = false;
			bQualifiedOnly = false;

			if (managedLibrary.ProjectInfo.ContainsValue("LinkInSimulation"))
			{
				var o = managedLibrary.ProjectInfo.GetValue("LinkInSimulation");
				if (o is bool && (bool)o) // CAUTION: this value is NOT handled as part of the version table
				{
					bLinkInSimulation = true;
				}
			}
			if (managedLibrary.ProjectInfo.ContainsValue("LanguageModelAttribute"))
			{
				var o = managedLibrary.ProjectInfo.GetValue("LanguageModelAttribute");
				if (o is string && ((string)o) == CompileAttributes.ATTRIBUTE_QUALIFIED_ACCESS_ONLY)
				{
					bQualifiedOnly = true;
				}
			}
		}

		private static void AddLibToLM(ILanguageModelBuilder lmbuilder, string stLibraryId, string stLibraryDefaultNamespace, ILibManItem item, ExtendedLibManItemAttributes attributes, bool bLinkInSimulation, bool bQualifiedAccessOnly, bool bPoolLib, bool bParentIsContainerWithQualifiedOnly, ILMLibraryList lmliblist, Dictionary<string, IExpression> parameters)
		{
			// Library ids are lower-cased before they are passed to the builder, and the other
			// model paths do the same.
			var libInfo = lmbuilder.CreateLibInfo(stLibraryId.ToLowerInvariant(), stLibraryDefaultNamespace, item.Namespace, attributes.SystemLibrary, attributes.PublishSymbolsInContainer, attributes.LinkAllContent, bLinkInSimulation, bQualifiedAccessOnly) as ILMLibraryInfo5;
			lmliblist.AddLibraryInfo(libInfo);
			libInfo.QualifiedOnlyLocal = attributes.QualifiedOnly;
			libInfo.PoolLibrary = bPoolLib;
			libInfo.Optional = attributes.Optional;

			// From compiler 3.5.16, a library that publishes symbols under a qualified-only
			// container has its own qualified-only flags cleared. Access is then governed by the
			// container.
			if (bParentIsContainerWithQualifiedOnly
				&& libInfo.PublishSymbols
				&& APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 16)) // v3.5.16:500846
			{
				// QualifiedOnly is now applied to GlobalVars as expected having these, at least via PublishSymbols
				libInfo.QualifiedOnly = false;
				libInfo.QualifiedOnlyLocal = false;
			}

			if (parameters != null)
			{
				var paramTable = lmbuilder.CreateLibraryParameterTable();
				foreach (var name in parameters.Keys)
				{
					// Null parameter values are skipped instead of being written as text.
					if (parameters[name] != null)
					{
						paramTable.AddParameter(name, parameters[name].ToString());
					}
				}
				libInfo.ParamTable = paramTable;
			}
		}
		private static void AddMissingLibToLM(ILanguageModelBuilder lmbuilder, string stLibraryId, string stLibraryDefaultNamespace, ExtendedLibManItemAttributes attributes, ILMLibraryList lmliblist, bool bPoolLib)
		{
			// Unresolved libraries are passed with their name as given, not lower-cased. All
			// attribute flags are false except Optional, and UnresolvedReference is set so the
			// compiler can tell them apart.
			var libInfo = lmbuilder.CreateLibInfo(stLibraryId, stLibraryDefaultNamespace, stLibraryDefaultNamespace, false, false, false, false, false) as ILMLibraryInfo5;
			lmliblist.AddLibraryInfo(libInfo);
			libInfo.PoolLibrary = bPoolLib;
			libInfo.Optional = attributes.Optional;
			libInfo.UnresolvedReference = true;
		}

		/// <summary>
		/// Writes the same model as XML. Placeholders become "placeholder" elements and other items
		/// become "library" elements, with their parameters as child lists.
		/// </summary>
		public string GetLanguageModel()
		{
			if (_metaObject == null)
				throw new InvalidOperationException("This object does not belong to a meta object.");

			var applicationGuid = Guid.Empty;
			var plcLogicGuid = Guid.Empty;
			var fUseDisplayNameAsPlaceholderName = Common.UseDisplayNameAsPlaceholderName();

			if (_metaObject.ParentObjectGuid != Guid.Empty)
			{
				var parentMetaObject = APEnvironment.ObjectMgr.GetMetaObjectStub(_metaObject.ProjectHandle, _metaObject.ParentObjectGuid);
				Debug.Assert(parentMetaObject != null);
				if (typeof(IPlcLogicObject).IsAssignableFrom(parentMetaObject.ObjectType))
				{
					plcLogicGuid = parentMetaObject.ObjectGuid;
				}
				else if (typeof(IApplicationObject).IsAssignableFrom(parentMetaObject.ObjectType))
				{
					applicationGuid = parentMetaObject.ObjectGuid;
				}
			}

			var items = GetAllLibraries(false);

			var stringWriter = new StringWriter();
			var writer = new XmlTextWriter(stringWriter);

			writer.WriteStartElement("language-model");
			if (plcLogicGuid != Guid.Empty)
				writer.WriteAttributeString("plclogic-id", plcLogicGuid.ToString());
			if (applicationGuid != Guid.Empty)
				writer.WriteAttributeString("application-id", applicationGuid.ToString());
			var libProject = APEnvironment.Engine.Projects.GetProjectByHandle(_metaObject.ProjectHandle);
			Debug.Assert(libProject != null);
			if (libProject.Library)
				writer.WriteAttributeString("library-id", libProject.Id);

			writer.WriteStartElement("library-list");
			writer.WriteAttributeString("id", _metaObject.ObjectGuid.ToString());

			var ctx = CreateResolutionContext();
			foreach (var item in items)
			{
				try
				{
					if (item is IPlaceholderLibManItem)
					{
						var placeholder = item as IPlaceholderLibManItem;
						writer.WriteStartElement("placeholder");
						writer.WriteAttributeString("name", placeholder.PlaceholderName);
						if (item is IPlaceholderLibManItem2)
							writer.WriteAttributeString("library_resolution_id", XmlConvert.ToString(((IPlaceholderLibManItem2)item).ResolverGuid));
						else
							writer.WriteAttributeString("library_resolution_id", XmlConvert.ToString((PlaceholderResolution.TypeGuid)));
						writer.WriteAttributeString("namespace", item.Namespace);
						writer.WriteAttributeString("default-library", placeholder.DefaultResolution);
						if (item is IExtendedLibManItemAttributes)
						{
							writer.WriteAttributeString("publish-symbols-in-container", ((IExtendedLibManItemAttributes)item).PublishSymbolsInContainer ? "true" : "false");
						}
						if (item is AbstractLibManItem)
						{
							writer.WriteAttributeString("link-all-content", ((AbstractLibManItem)item).LinkAllContent ? "true" : "false");
						}
						if (item is IExtendedLibManItemAttributes2 && ((IExtendedLibManItemAttributes2)item).SystemLibrary)
						{
							writer.WriteAttributeString("system-library", "true");
						}

						// This call creates an empty parameter table for the item name if none
						// exists yet. Only non-empty tables are written.
						var parameters = GetParameterValues(item.Name);
						if (parameters != null && parameters.Count > 0)
						{
							writer.WriteStartElement("parameter-list");
							foreach (var name in parameters.Keys)
							{
								writer.WriteStartElement("parameter");
								writer.WriteAttributeString("name", name);
								// A null expression here throws, and the catch drops the rest of
								// this item's element.
								writer.WriteAttributeString("value", parameters[name].ToString());
								writer.WriteEndElement();
							}
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					#region ManagedLibItem
					else if (Common.TreatManagedLibManItemsAsPlaceholders && item is IManagedLibManItem)
					{
						var stPlaceholderName = default(string);
						if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4, 40) // v3.5.4.40:349657
							|| fUseDisplayNameAsPlaceholderName)
						{
							// we have to use the displayname instead of the name because
							//   the project info of the found managed lib can be different
							//   to the ProjectInfo of the one searched
							var mgrLib = ((IManagedLibManItem)item).ManagedLibrary;
							if (mgrLib != null)
							{
								stPlaceholderName = mgrLib.DisplayName;
							}
						}
						if (stPlaceholderName == null)
						{
							stPlaceholderName = item.Name;
							if (stPlaceholderName.Contains("*"))
							{ // get projectinfo of mgrLib
								var mgrLibToFind = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, stPlaceholderName, out _);
								if (mgrLibToFind != null)
								{
									stPlaceholderName = mgrLibToFind.DisplayName;
								}
							}
						}

						writer.WriteStartElement("placeholder");
						writer.WriteAttributeString("name", stPlaceholderName);
						writer.WriteAttributeString("library_resolution_id", XmlConvert.ToString((MappingResolution.TypeGuid)));
						writer.WriteAttributeString("namespace", item.Namespace);
						writer.WriteAttributeString("default-library", stPlaceholderName);
						if (item is IExtendedLibManItemAttributes)
						{
							writer.WriteAttributeString("publish-symbols-in-container", ((IExtendedLibManItemAttributes)item).PublishSymbolsInContainer ? "true" : "false");
						}
						if (item is AbstractLibManItem)
						{
							writer.WriteAttributeString("link-all-content", ((AbstractLibManItem)item).LinkAllContent ? "true" : "false");
						}
						if (item is IExtendedLibManItemAttributes2 && ((IExtendedLibManItemAttributes2)item).SystemLibrary)
						{
							writer.WriteAttributeString("system-library", "true");
						}

						var parameters = GetParameterValues(item.Name);
						if (parameters != null && parameters.Count > 0)
						{
							writer.WriteStartElement("parameter-list");
							foreach (var name in parameters.Keys)
							{
								writer.WriteStartElement("parameter");
								writer.WriteAttributeString("name", name);
								writer.WriteAttributeString("value", parameters[name].ToString());
								writer.WriteEndElement();
							}
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					#endregion

					#region Column implemented switch
					else
					{
						if (item is ILibManItem4 v4)
						{
							if (v4.TryLoad(ctx) != null)
								continue;
						}
						else if (item is ILibManItem2 v2)
						{
							if (v2.TryLoad() != null)
								continue;
						}
						else
						{
							item.Load();
						}
						#region Normal Implementation

						string stLibraryId;
						string stLibraryDefaultNamespace = null;
						var bLinkInSimulation = false;
						var bSystemApp = false;
						var bQualifiedOnly = false;

						if (item is IManagedLibManItem)
						{
							var mgrLib = ((item is IManagedLibManItem2) ? ((IManagedLibManItem2)item).GetManagedLibrary(ctx)
								: ((IManagedLibManItem)item).ManagedLibrary);
							stLibraryId = mgrLib.DisplayName;
							stLibraryDefaultNamespace = Common.GetDefaultNamespace(mgrLib);
							if (mgrLib.ProjectInfo.ContainsValue("LinkInSimulation"))
							{
								var o = mgrLib.ProjectInfo.GetValue("LinkInSimulation");
								if (o is bool && (bool)o)
								{
									bLinkInSimulation = true;
								}
							}
							if (mgrLib.ProjectInfo.ContainsValue("SystemApplicationLibrary"))
							{
								var o = mgrLib.ProjectInfo.GetValue("SystemApplicationLibrary");
								if (o is bool && (bool)o)
								{
									bSystemApp = true;
								}
							}
							if (mgrLib.ProjectInfo.ContainsValue("LanguageModelAttribute"))
							{
								var o = mgrLib.ProjectInfo.GetValue("LanguageModelAttribute");
								if (o is string && ((string)o) == CompileAttributes.ATTRIBUTE_QUALIFIED_ACCESS_ONLY)
								{
									bQualifiedOnly = true;
								}
							}
						}
						else
						{
							stLibraryId = item.Name;
						}

						writer.WriteStartElement("library");
						writer.WriteAttributeString("library-id", stLibraryId.ToLowerInvariant());
						writer.WriteAttributeString("namespace", item.Namespace);
						if (stLibraryDefaultNamespace != null)
							writer.WriteAttributeString("default-namespace", stLibraryDefaultNamespace);
						if (item is IExtendedLibManItemAttributes)
						{
							writer.WriteAttributeString("publish-symbols-in-container", ((IExtendedLibManItemAttributes)item).PublishSymbolsInContainer ? "true" : "false");
						}
						if (item is AbstractLibManItem)
						{
							writer.WriteAttributeString("link-all-content", ((AbstractLibManItem)item).LinkAllContent ? "true" : "false");
						}

						if (bLinkInSimulation)
						{
							writer.WriteAttributeString("LinkInSimulation", "true");
						}
						if (bSystemApp)
						{
							writer.WriteAttributeString("system-application", "true");
						}
						if (bQualifiedOnly)
						{
							writer.WriteAttributeString("qualified-access-only", "true");
						}

						if (item is IExtendedLibManItemAttributes2 && ((IExtendedLibManItemAttributes2)item).SystemLibrary)
						{
							writer.WriteAttributeString("system-library", "true");
						}

						var parameters = GetParameterValues(item.Name);
						if (parameters != null && parameters.Count > 0)
						{
							writer.WriteStartElement("parameter-list");
							foreach (var entry in parameters)
							{
								var stName = entry.Key;
								// Null values are written as empty strings, unlike the placeholder
								// branches above.
								var stValue = entry.Value?.ToString() ?? string.Empty;
								writer.WriteStartElement("parameter");
								writer.WriteAttributeString("name", stName);
								writer.WriteAttributeString("value", stValue);
								writer.WriteEndElement();
							}

							writer.WriteEndElement();
						}
						writer.WriteEndElement();
						#endregion
					}
					#endregion
				}
				catch
				{
				}
			}

			// Closes "library-list" and then "language-model". The order matches the two start
			// calls.
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.Close();
			APEnvironment.LibraryLoader.LibrariesPerApplicationTable.UpdateLibrariesPerApplication(ctx, this);
			return stringWriter.ToString();
		}

		/// <summary>
		/// True if this LMO can provide at least partial language models for files that are not yet
		/// loaded. If a LangModelCache object is available the list model provider will always
		/// call the list model provider regardless of the value of this property.
		/// </summary>
		public bool NeedsContextForLanguageModelProvision
		{
			get { return true; }
		}

		private void CollectAllItemsById(ILibraryResolutionContext ctx, IDictionary<long, ILibManItem> dictToFill)
		{
			CollectAllItemsById(ctx, _items, dictToFill);
		}

		private void CollectAllItemsById(ILibraryResolutionContext ctx, ICollection items, IDictionary<long, ILibManItem> dictToFill)
		{
			Debug.Assert(items != null);
			Debug.Assert(dictToFill != null);
			var itemsInCurrentLevel = new LList<ILibManItem>();
			foreach (ILibManItem item in items)
			{
				try
				{
					// An id seen before is skipped. This stops the walk from looping on cyclic
					// dependencies and keeps the first item found for each id.
					if (dictToFill.ContainsKey(item.Id))
						continue;
					dictToFill[item.Id] = item;
					itemsInCurrentLevel.Add(item);
				}
				catch
				{
				}

				// Stops early once Dispose has run. Dependency walks can be long, and the items
				// are being released during disposal.
				if (_bDisposed)
					break;
			}

			// Dependencies are expanded only after the whole current level is registered. A
			// library that appears both at this level and deeper is therefore recorded by its
			// shallower occurrence.
			foreach (var item in itemsInCurrentLevel)
			{
				CollectDependentItems(ctx, dictToFill, item);
				if (_bDisposed)
					break;
			}
		}

		/// <summary>
		/// Dependencies are expanded only when the item loads without an error, because TryLoad
		/// returns null on success. Items without TryLoad are loaded directly, and any exception
		/// propagates to the caller.
		/// </summary>
		private void CollectDependentItems(ILibraryResolutionContext ctx, IDictionary<long, ILibManItem> dictToFill, ILibManItem lmi)
		{
			if (lmi is ILibManItem5 lmi5)
			{
				if (lmi5.TryLoad(ctx) == null)
					CollectAllItemsById(ctx, lmi5.GetDependencies(ctx), dictToFill);
			}
			else if (lmi is ILibManItem4 lmi4)
			{
				if (lmi4.TryLoad(ctx) == null)
					CollectAllItemsById(ctx, lmi.GetDependencies(), dictToFill);
			}
			else if (lmi is ILibManItem2 lmi2)
			{
				if (lmi2.TryLoad() == null)
					CollectAllItemsById(ctx, lmi.GetDependencies(), dictToFill);
			}
			else
			{
				lmi.Load();
				CollectAllItemsById(ctx, lmi.GetDependencies(), dictToFill);
			}
		}

		private delegate string ResolvePlaceholder(IPlaceholderLibManItem lmi);

		//normally for LMO's the resolution is NOT context sensitive
		//so try to take the effective resolution then fallback to the definition
		private void CollectAllItems(ILibraryResolutionContext ctx, IDictionary<string, ILibManItem> dictToFill)
		{
			// Placeholders resolve to their effective resolution, and to null when there is none.
			// The result does not depend on the context.
			var resolvePlaceholder = new ResolvePlaceholder((lmi) => lmi.EffectiveResolution?.DisplayName);
			CollectAllItems(ctx, resolvePlaceholder, _items, dictToFill);
		}

		private void CollectAllItems(ILibraryResolutionContext ctx, ResolvePlaceholder placeholderResolver, IDictionary<string, ILibManItem> dictToFill)
		{
			CollectAllItems(ctx, placeholderResolver, _items, dictToFill);
		}

		private void CollectAllItems(ILibraryResolutionContext ctx, ResolvePlaceholder placeholderResolver, ICollection items, IDictionary<string, ILibManItem> dictToFill)
		{
			Debug.Assert(items != null);
			Debug.Assert(dictToFill != null);
			foreach (ILibManItem item in items)
			{
				if (item is ILibManItem4 item4)
				{
					item4.TryLoad(ctx);
				}
				else if (item is ILibManItem2 item2)
				{
					item2.TryLoad();
				}
				else
				{
					try
					{
						item.Load();
					}
					catch
					{
					}
				}
				var libName = default(string);
				var dependencies = default(ILibManItem[]);
				if (item is IManagedLibManItem2 lmi2 && lmi2.GetManagedLibrary(ctx) != null)
				{
					libName = lmi2.GetManagedLibrary(ctx).DisplayName;
				}
				else if (item is IManagedLibManItem lmi1 && lmi1.ManagedLibrary != null)
				{
					libName = lmi1.ManagedLibrary.DisplayName;
				}
				else if (item is IPlaceholderLibManItem lmi)
				{
					var phDisplayName = lmi.PlaceholderName;
					var resDisplayName = placeholderResolver(lmi);
					// A placeholder is keyed as "name = resolution", or as "name = " when it is
					// unresolved. The same placeholder name can then appear once per distinct
					// resolution. For example, "Util = Util, 1.0 (Acme)".
					libName = $"{phDisplayName} = {(resDisplayName ?? string.Empty)}";
					if (!string.IsNullOrEmpty(resDisplayName))
					{
						var mgrLib = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, resDisplayName, out _);
						// A resolution that names a library which is not installed skips the item
						// entirely. Nothing is added to dictToFill for it and no dependencies are
						// walked.
						if (mgrLib == null)
							continue;
						dependencies = APEnvironment.LibraryLoader.LibraryDependencies.GetDependencies(ctx, ((ManagedLibrary)mgrLib).Path, _metaObject.ProjectHandle, _metaObject.ObjectGuid
							, this);
					}
				}
				if (libName == null)
					libName = item.Name;
				// The display name is the deduplication key. An item whose name has already been
				// collected is not revisited, and that keeps the recursion finite on cyclic
				// dependencies.
				if (!dictToFill.ContainsKey(libName))
				{
					if (dependencies == null)
					{
						if (item is ILibManItem5 item5)
							dependencies = item5.GetDependencies(ctx);
						else
							dependencies = item.GetDependencies();// CAUTION can cause an infinity loop!					
					}
					// The item is registered before its dependencies are walked, so a cycle that
					// leads back to it stops at the ContainsKey check.
					dictToFill[libName] = item;
					CollectAllItems(ctx, placeholderResolver, dependencies, dictToFill);
					if (_bDisposed)
						break;
				}
			}
		}

		private void AttachItem(ILibManItem item, bool bOwnerOnly)
		{
			Debug.Assert(item != null);

			// With bOwnerOnly set, only the root references are refreshed. This avoids subscribing
			// the same handlers twice when the meta object is reassigned.
			if (!bOwnerOnly)
			{
				item.Changed += OnItemChanged;
				item.ContentChanged += OnItemContentChanged;
			}

            // Root references are set only for items of the primary project. Items in other
            // projects stay unbound.
            if (_metaObject != null
                && APEnvironment.Engine.Projects.PrimaryProject != null
                && _metaObject.ProjectHandle == APEnvironment.Engine.Projects.PrimaryProject.Handle
                && item is AbstractLibManItem)
            {
                ((AbstractLibManItem)item).RootLibManProjectHandle = _metaObject.ProjectHandle;
                ((AbstractLibManItem)item).RootLibManObjectGuid = _metaObject.ObjectGuid;
                ((AbstractLibManItem)item).RootLibMan = this;
            }
		}

		private void DetachItem(ILibManItem item)
		{
			Debug.Assert(item != null);

			item.Changed -= OnItemChanged;
			item.ContentChanged -= OnItemContentChanged;

            if (_metaObject != null
                && APEnvironment.Engine.Projects.PrimaryProject != null
                && _metaObject.ProjectHandle == APEnvironment.Engine.Projects.PrimaryProject.Handle
                && item is AbstractLibManItem)
            {
                ((AbstractLibManItem)item).RootLibManProjectHandle = -1;
                ((AbstractLibManItem)item).RootLibManObjectGuid = Guid.Empty;
                ((AbstractLibManItem)item).RootLibMan = null;
            }
		}

		/// <summary>
		/// Gets an enumerator that iterates through database.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		private void OnItemChanged(object sender, EventArgs e)
		{
			OnItemChanged(new LibManItemEventArgs((ILibManItem)sender));
		}

		private void OnItemContentChanged(object sender, EventArgs e)
		{
			// A content change can alter dependencies, so the id cache is dropped.
			_idToItem = null;
			OnItemContentChanged(new LibManItemEventArgs((ILibManItem)sender));
		}

		/// <summary>
		/// Localized description that can be used as code for ResourceManager.GetString.
		/// Descriptions "Lib1", "Lib2", ... are reserved keys for stub objects, so these
		/// keys must not be localized.
		/// </summary>
		public string LocalizedDisplayName
		{
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "LibManObjectName"); }
		}

		internal void ClearPlaceholderRedirectionOfPoolLibman()
		{
			_placeholderRedirectionTableOfPoolLibMan.Clear();
		}

		internal void UsePlaceholderRedirectionOfPoolLibman(LibManObject poolLibMan)
		{
			ClearPlaceholderRedirectionOfPoolLibman();
			_placeholderRedirectionTableOfPoolLibMan.AddRange(poolLibMan._placeholderRedirectionTable);
		}

		/// <summary>
		/// Gets the names of all library placeholders that have got a redirected resolution.
		/// </summary>
		/// <returns>The library placeholder names (unique!)</returns>
		public string[] GetRedirectedPlaceholderNames()
		{
			string[] rgstNames = new string[_placeholderRedirectionTable.Count];
			_placeholderRedirectionTable.Keys.CopyTo(rgstNames, 0);
			return rgstNames;
		}

		/// <summary>
		/// Returns the name of the library resolution assigned to the specified library placeholder.
		/// </summary>
		/// <param name="stPlaceholderName">The library placeholder name (see <see cref="ILibManObject.GetRedirectedPlaceholderNames"/>)</param>
		/// <returns>The resolution or null if no library placeholder redirection exists</returns>
		public string GetRedirectedPlaceholderResolution(string stPlaceholderName)
		{
			string resolutionPrimary;
			// The own redirection takes precedence over a redirection borrowed from the pool. The
			// result is null when neither exists.
			if (_placeholderRedirectionTable.TryGetValue(stPlaceholderName, out resolutionPrimary))
			{
				return resolutionPrimary;
			}
			string resolutionSecundary;
			_placeholderRedirectionTableOfPoolLibMan.TryGetValue(stPlaceholderName, out resolutionSecundary);
			return resolutionSecundary;
		}

		/// <summary>
		/// Redirects the specified placeholder to another library resolution.
		/// </summary>
		/// <param name="stPlaceholderName">The library placeholder name</param>
		/// <param name="stPlaceholderResolution">The library resolution (use null to resume normal placeholder resolution)</param>
		public void SetRedirectedPlaceholderResolution(string stPlaceholderName, string stPlaceholderResolution)
		{
			// Null removes the redirection, and any other value replaces it.
			if (stPlaceholderResolution != null)
			{
				_placeholderRedirectionTable[stPlaceholderName] = stPlaceholderResolution;
			}
			else
			{
				_placeholderRedirectionTable.Remove(stPlaceholderName);
			}
		}

		public IPlaceholderRedirection PlaceholderRedirection
		{
			get { return this; }
		}

		/// <summary>
		/// Gets the library node objects representing the library hierarchy. Node objects are enumerated top-down.
		/// </summary>
		/// <returns>Enumerator for node objects.</returns>
		public IEnumerable<ILibManNode> GetLibraryHierarchy()
		{
			return GetLibraryHierarchyDynamic();
		}

		/// <summary>
		/// Gets the library node objects representing the library hierarchy. Node objects are enumerated top-down.
		/// </summary>
		/// <returns>Enumerator for node objects.</returns>
		public IEnumerable<ILibManNode> GetLibraryHierarchyDynamic()
		{
			Dictionary<string, IManagedLibrary> managedLibraryCache = new Dictionary<string, IManagedLibrary>();
			Dictionary<string, ILibManItem[]> dependencyCache = new Dictionary<string, ILibManItem[]>();
			var ctx = CreateResolutionContext();
			// Lots of parameters on hot code path, use helper data structure to avoid copies
			var libManNodeContextInformation = new LibManNodeContextInformation();
			libManNodeContextInformation.managedLibraryCache = managedLibraryCache;
			libManNodeContextInformation.dependencyCache = dependencyCache;
			libManNodeContextInformation.ctx = ctx;
			for (int nIndex = 0; nIndex < _items.Count; nIndex++)
				yield return CreateLibManNode(libManNodeContextInformation, null, _items[nIndex]);
		}

		/// <summary>
		///  This method returns a compact version of the library dependency tree.
		///  The algorithm has two major steps:
		///  1. Get all libraries directly listed in the library manager and all their
		///     dependencies.
		///  2. Eliminate duplicates inkeeping the shallowest instance of a library within the
		///     hierarchy.
		/// <returns>Enumerable of top-level libraries.</returns>
		/// </summary>
		///
		public IEnumerable<ILibManNode> GetLibraryHierarchyCompact()
		{
			LList<LibManNodeStatic> sequence = new LList<LibManNodeStatic>();
			IEnumerable<ILibManNode> dynamicHierarchy = GetLibraryHierarchyDynamic();
			LHashSet<long> visited = new LHashSet<long>();
			foreach (LibManNode node in dynamicHierarchy)
			{
				LibManNodeStatic currentNode = new LibManNodeStatic(node);
				// The top-level ids are marked as visited before the walk, so they never reappear
				// as children.
				visited.Add(node.Item.Id);
				sequence.Add(currentNode);
			}

			WalkDependenciesCompact(sequence, visited);

			return sequence;
		}

		internal void WalkDependenciesCompact(LList<LibManNodeStatic> currentLevel, LHashSet<long> visitedLibraries)
		{
			var nextLevel = new LList<LibManNodeStatic>();
			foreach (LibManNodeStatic node in currentLevel)
			{
				// The walk is breadth-first. A library first met at a shallower level keeps that
				// position, and deeper duplicates are dropped.
				foreach (LibManNode childNode in node.LMOrg.ChildNodes)
				{
					if (visitedLibraries.Contains(childNode.Item.Id))
						continue;

					LibManNodeStatic tmp = new LibManNodeStatic(childNode);
					tmp.ParentNode = node;
					node.AddChildNode(tmp);
					nextLevel.Add(tmp);
					visitedLibraries.Add(childNode.Item.Id);
				}
			}
			
			// The recursive call to the function has to follow the huge foreach-loop
			// to avoid changes inside an enumerator.
			if (nextLevel.Count > 0)
				WalkDependenciesCompact(nextLevel, visitedLibraries);
			
		}

		internal static LibManNode CreateLibManNode(LibManNodeContextInformation ci, LibManNode parentNode, ILibManItem item)
		{
			// The level of detail usually is defined by number of function arguments.
			// It was chosen to define a struct containing all context information
			// because the call context is on a hot code path.
			// This way it is easier to extend and maintain the code in the future.
			// Note that this was done after profiling indicated assignment of copied
			// function parameters was relatively expensive.
			IManagedLibrary managedLibrary;
			// The cache is keyed by item name. Items with the same name share the first resolved
			// library, including a null result.
			if (!ci.managedLibraryCache.TryGetValue(item.Name, out managedLibrary))
			{
				if (item is ManagedLibManItem)
				{
					((ManagedLibManItem)item).TryLoad(ci.ctx);
					managedLibrary          = ((ManagedLibManItem)item).GetManagedLibrary(ci.ctx);
				}
				else if (item is PlaceholderLibManItem)
				{
					((PlaceholderLibManItem)item).TryLoad(ci.ctx);
					managedLibrary          = ((PlaceholderLibManItem)item).EffectiveResolution;
				}
				else
				{
					managedLibrary          = null;
				}
				ci.managedLibraryCache[item.Name] = managedLibrary;
			}
			return new LibManNode(parentNode, managedLibrary, item, ci);
		}

		public ILibraryResolutionContext CreateResolutionContext()
		{
			return new LibraryResolutionContext();
		}

		internal IEnumerable<ILibManItem> _GetAllPoolLibraries(bool recurse)
		{
			// A true result means there is no pool library manager, so the sequence stays empty.
			// This iterator is lazy and only evaluates when enumerated.
			if (GetPoolLibmanObject(_metaObject, out var poolLibManMetaObject))
			{
				yield break;
			}
			var poolLibman = (ILibManObject)poolLibManMetaObject.Object;
			var items = poolLibman.GetAllLibraries(recurse);

			// clone to avoid caching problems in the pool model
			var ctx = CreateResolutionContext();
			foreach (var item in items)
			{
				// Clones are bound to this library manager, so that resolving them does not change
				// the pool's cached items.
				var ret = CloneAndAssignContainingLibManObject(ctx, item);

				if (ret is PlaceholderLibManItem)
				{
					((PlaceholderLibManItem)ret).TryLoad(ctx);
				}

				yield return ret;
			}
		}

		public IEnumerable<ILibManItem> GetAllInheritedPoolLibraries(bool recurse)
		{
			return GetAllInheritedPoolPlaceholderLibraries(recurse);
		}

		public IEnumerable<ILibManItem> GetAllInheritedPoolLibManItems(bool recurse)
		{
			// this method is similar to GetAllLibraries(, but only returns the poolLips and
			// PlaceHolderItems must be resolved with PoolLibraries
			var fullOrder = new LList<ILibManItem>();
			// Pool redirections are borrowed only while the pool items are being collected, and
			// are cleared again before returning. ToArray forces the lazy iterators to run within
			// that window.
			ClearPlaceholderRedirectionOfPoolLibman();
			fullOrder.AddRange(GetAllInheritedPoolPlaceholderLibraries(recurse).ToArray());
			fullOrder.AddRange(GetAllInheritedPoolNonPlaceholderLibraries(recurse).ToArray());
			ClearPlaceholderRedirectionOfPoolLibman();
			return fullOrder;
		}

		public IEnumerable<ILibManItem> GetAllInheritedPoolPlaceholderLibraries(bool recurse)
		{
			var metaObject = _metaObject;
			if (metaObject == null)
			{
				yield break;
			}
			if (GetPoolLibmanObject(metaObject, out var poolLibManMetaObject))
			{
				yield break;
			}
			var poolLibman = (ILibManObject)poolLibManMetaObject.Object;

			// get all devices="non-normal libmanitems (these items can not be earsed by the user since they depend on the level and maybe HW-settings)"
			var placeholders = poolLibman.GetAllLibraries(recurse).OfType<PlaceholderLibManItem>();
			var ctx = CreateResolutionContext();
			foreach (var item in placeholders)
			{
				// Only placeholders that count as device placeholders for this object are
				// inherited, as clones tied to this library manager.
				if (Common.IsDevicePlaceholder(ctx, metaObject.ProjectHandle, metaObject.ObjectGuid, item.PlaceholderName, item.ResolverGuid))
				{
					var ret = CloneAndAssignContainingLibManObject(ctx, item);
					ret.TryLoad(ctx);
					yield return ret;
				}
			}
		}

		private IEnumerable<ILibManItem> GetAllInheritedPoolNonPlaceholderLibraries(bool recurse)
		{
			var metaObject = _metaObject;

			if (GetPoolLibmanObject(metaObject, out var poolLibManMetaObject))
			{
				yield break;
			}
			var poolLibman = (ILibManObject)poolLibManMetaObject.Object;

			// this cast can be done because we already know, that the pool LibMan is not a device level LibMan
			//!CAUTION: if a object does NOT have a parent-guid, the redirection info is NOT needed
			if (Guid.Empty != metaObject.ParentObjectGuid)
			{
				if (poolLibManMetaObject.Object is LibManObject poolLibManObject)
				{
					UsePlaceholderRedirectionOfPoolLibman(poolLibManObject);
				}
			}
			var addititonalPoolLibs = poolLibman.GetAllLibraries(recurse);
			var ctx = CreateResolutionContext();
			foreach (var item in addititonalPoolLibs)
			{
				// get all devices="non-normal libmanitems (these items can not be earsed by the user since they depend on the level and maybe HW-settings)"
				bool isDevicePlaceholderLibManItem = false;
				if (item is PlaceholderLibManItem placeholder)
					isDevicePlaceholderLibManItem = Common.IsDevicePlaceholder(ctx, metaObject.ProjectHandle, metaObject.ObjectGuid, placeholder.PlaceholderName, placeholder.ResolverGuid);

				if (!isDevicePlaceholderLibManItem)
				{
					var ret = CloneAndAssignContainingLibManObject(ctx, item);

					(ret as AbstractLibManItem)?.TryLoad(ctx);

					yield return ret;
				}
			}
		}

		/// <summary>
		/// Returns true when there is no pool library manager to use: a null meta object, a
		/// top-level object (empty parent GUID), or no parentless ILibManObject in the project.
		/// Returns false only when poolLibManMetaObject holds a readable ILibManObject. Callers
		/// therefore treat a true result as "stop" and yield nothing.
		/// </summary>
		private static bool GetPoolLibmanObject(IMetaObject metaObject, out IMetaObject poolLibManMetaObject)
		{
			poolLibManMetaObject = null;
			if (metaObject == null)
			{
				return true;
			}
			if (metaObject.ParentObjectGuid == Guid.Empty)
			{
				return true;
			}

			// This function was edited to improve the performance of GetStructuredLanguageModel
			// when you want a device preview. Instead of the function, GetAllMetaObjectStubs
			// which goes through list of all objects and compares them to an empty Guid, you can
			// write a function that will go through a dictionary of stub objects only looking for
			// LIBMANs with empty guid. By combining these two functions we can eliminate nested
			// queries on a compare of two Guids and instead do three separate queries, only one of
			// which goes through a list.
			poolLibManMetaObject = APEnvironment.ObjectMgr.GetAllObjects(metaObject.ProjectHandle)
				.Select(objectGuid => APEnvironment.ObjectMgr.GetMetaObjectStub(metaObject.ProjectHandle, objectGuid))
				.Where(mos => mos.ParentObjectGuid == Guid.Empty)
				.Where(mos => typeof(ILibManObject).IsAssignableFrom(mos.ObjectType))
				.Select(mos => APEnvironment.ObjectMgr.GetObjectToRead(mos.ProjectHandle, mos.ObjectGuid)).FirstOrDefault();
			// The pool object is the first meta object in the project that has no parent and whose
			// type implements ILibManObject. If that object cannot be read as an ILibManObject,
			// the method reports the same result as when no pool exists.
			if (!(poolLibManMetaObject?.Object is ILibManObject))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// AbstractLibManItem clones are rebound to this object's project and meta object. Other
		/// item types use their own clone methods. The result is null when the clone is not of type
		/// T.
		/// </summary>
		private T CloneAndAssignContainingLibManObject<T>(ILibraryResolutionContext ctx, T item)
			where T : class, ILibManItem
		{
			ILibManItem clone;
			if (item is AbstractLibManItem)
			{
				clone = (item as AbstractLibManItem).CloneAndAssignRootObject(ctx, _metaObject.ProjectHandle, _metaObject.ObjectGuid, (LibManObject)_metaObject.Object);
				// reset to make effective resolutions avaliable in lib-man gui (get resulution not context sensitive but maybe provides project-info, name
			}
			else if (item is ILibManItem5)
			{
				clone = ((ILibManItem5)item).Clone(ctx);
			}
			else
			{
				clone = (ILibManItem)item.Clone();
			}

			return clone as T;
		}

		public bool DeferLanguageModelProvision()
		{
			if (!APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 13))
			{
				return false;
			}
			foreach (var project in APEnvironment.Engine.Projects.Projects)
			{
				if (project.HasAttribute(ProjectAttributes.ProvidesLanguageModel) && !APEnvironment.ObjectMgr.IsLoadProjectFinished(project.Handle, out var _))
				{
					// some project that may provide a ILM is not loaded => defer
					return true;
				}
			}
			return false;
		}

		public bool LibraryDownloadSupported => !LibraryDownloadOptionsHelper.LibraryDownloadNotSupported;

		public IEnumerable<ILibraryDownloadItem> CollectUnavailableLibraries()
		{
			var unavailableLibraries = new LDictionary<string, ILibraryDownloadItem>();
			var unresolvedPlaceholderLibManItems = new LHashSet<IPlaceholderLibManItem>();
			var ctx = APEnvironment.LibraryLoader.CreateResolutionContext();
			var endlessRecursionAvoider = new EndlessRecursionAvoider();

			var normalLibs = GetAllLibraries(false);
			var poolLibs = GetAllInheritedPoolPlaceholderLibraries(true);
			var deviceLibs = GetAllDeviceResolvedItems(ctx);

			CollectUnavailableLibraries(ctx, normalLibs.Union(poolLibs).Union(deviceLibs), unavailableLibraries, unresolvedPlaceholderLibManItems, endlessRecursionAvoider);

			return unavailableLibraries.Values;
		}

		public IEnumerable<ILibManItem> GetAllDeviceResolvedItems(ILibraryResolutionContext ctx)
		{
			var normalLibraries = GetAllLibraries(false);
			// A library manager that has a parent returns its own items. Only a top-level one
			// expands placeholders into one managed item per non-empty device resolution, with new
			// ids.
			if (_metaObject != null && Guid.Empty != _metaObject.ParentObjectGuid)
			{
				return normalLibraries;
			}
			var devResLibraries = new List<ILibManItem>();
			foreach (var libItem in normalLibraries)
			{
				if (libItem is IPlaceholderLibManItem5 placeholder)
				{
					var deviceResolutions = placeholder.GetDeviceResolutions(ctx);
					if (deviceResolutions != null)
					{
						foreach (var deviceResolution in deviceResolutions.Values)
						{
							if (!string.IsNullOrEmpty(deviceResolution))
							{
								devResLibraries.Add(CreateManagedLibManItem(deviceResolution, -1));
							}
						}
					}
				}
			}
			return devResLibraries;
		}

		private void CollectUnavailableLibraries(ILibraryResolutionContext ctx, IEnumerable<ILibManItem> items,
			LDictionary<string, ILibraryDownloadItem> unavailableLibraries,
			LHashSet<IPlaceholderLibManItem> unresolvedPlaceholderLibManItems,
			EndlessRecursionAvoider endlessRecursionAvoider)
		{
			if (items == null)
			{
				return;
			}
			foreach (var libraryItem in items)
			{
				// An item is skipped when it has been visited or its name is already listed. This
				// bounds the recursion through dependencies.
				if (endlessRecursionAvoider.IsAlreadyVisited(libraryItem) || unavailableLibraries.ContainsKey(libraryItem.Name))
				{
					continue;
				}
				var placeholderLibItem = libraryItem as IPlaceholderLibManItem;
				if (placeholderLibItem != null && unresolvedPlaceholderLibManItems.Contains(placeholderLibItem))
				{
					continue;
				}

				AssertLoaded(ctx, libraryItem);
				var effectiveManagedLibrary = GetEffectiveManagedLibrary(ctx, libraryItem);
				var displayName = GetLibraryDisplayName(libraryItem, effectiveManagedLibrary);
				// A placeholder without a usable display name is remembered, so later occurrences
				// are skipped.
				if (displayName == null && placeholderLibItem != null)
				{
					unresolvedPlaceholderLibManItems.Add(placeholderLibItem);
				}
				// An item is listed only when it is not installed and its display name parses into
				// a title, version and company. The dictionary key prevents duplicate entries.
				if (!IsInstalled(libraryItem, effectiveManagedLibrary) && !string.IsNullOrEmpty(displayName) && Common.ParseDisplayName(displayName, out var title, out var version, out var company))
				{
					AddUnavailableLibrary(displayName, title, version, company, unavailableLibraries);
				}
				var dependency = GetDependencies(libraryItem, ctx);
				CollectUnavailableLibraries(ctx, dependency, unavailableLibraries, unresolvedPlaceholderLibManItems, endlessRecursionAvoider);
			}
		}

		private ILibManItem[] GetDependencies(ILibManItem lmi, ILibraryResolutionContext ctx)
		{
			var lmi5 = lmi as ILibManItem5;
			if (lmi5 == null)
			{
				return lmi.GetDependencies();
			}
			return lmi5.GetDependencies(ctx);
		}

		private void AddUnavailableLibrary(string stDisplayName, string stTitle, AbstractVersion version, string stCompany, LDictionary<string, ILibraryDownloadItem> unavailableLibraries)
		{
			var downloadItem = APEnvironment.CreateLibraryDownloadItem();
			downloadItem.Title = stTitle;
			downloadItem.Company = stCompany;
			downloadItem.Version = version.ToString();
			unavailableLibraries[stDisplayName] = downloadItem;
		}

		/// <summary>
		/// Loads the item with the newest available interface. Load exceptions from the basic
		/// interface are swallowed, so dependency lookup still runs.
		/// </summary>
		private void AssertLoaded(ILibraryResolutionContext ctx, ILibManItem lmi)
		{
			var lmi4 = lmi as ILibManItem4;
			if (lmi4 == null)
			{
				var lmi2 = lmi as ILibManItem2;
				if (lmi2 == null)
				{
					try
					{
						lmi.Load();
					}
					catch { }
				}
				else
				{ 
					lmi2.TryLoad();
					return;
				}
			}
			else
			{
				lmi4.TryLoad(ctx);
			}
		}

		private IManagedLibrary GetEffectiveManagedLibrary(ILibraryResolutionContext ctx, ILibManItem lmi)
		{
			IManagedLibrary managedLibrary = null;
			var lmi2 = lmi as IManagedLibManItem2;
			if (lmi2 == null)
			{
				var lmi1 = lmi as IManagedLibManItem;
				if (lmi1 == null)
				{
					var lmi0 = lmi as IPlaceholderLibManItem;
					if (lmi0 != null)
					{
						managedLibrary = lmi0.EffectiveResolution;
					}
				}
				else
				{
					managedLibrary = lmi1.ManagedLibrary;
				}
			}
			else
			{
				managedLibrary = lmi2.GetManagedLibrary(ctx);
			}
			return managedLibrary;
		}

		private string GetLibraryDisplayName(ILibManItem lmi, IManagedLibrary managedLibrary)
		{
			if (managedLibrary != null)
			{
				return managedLibrary.DisplayName;
			}
			if (lmi is IManagedLibManItem)
			{
				return ((IManagedLibManItem)lmi).Name;
			}
			// For an unresolved placeholder, the text after '=' in its string form is used, if it
			// parses as a display name. For example, "Ph = Lib, 1.2.0 (X)" gives "Lib, 1.2.0 (X)".
			if (lmi is IPlaceholderLibManItem)
			{
				// use the unresolved name to get information about the library which will be used
				// to replace the library
				string libmanItemString = lmi.ToString();
				int index = libmanItemString.IndexOf('=');
				if (index >= 0 && index + 1 < libmanItemString.Length)
				{
					var stDisplayName = libmanItemString.Substring(index + 1).Trim();
					string stTitle;
					AbstractVersion version;
					string stCompany;
					if (Common.ParseDisplayName(stDisplayName, out stTitle, out version, out stCompany))
					{
						return stDisplayName;
					}
					else
					{
						return null;
					}
				}
				else
				{
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// A library that supports verification and fails it counts as installed, so it is not
		/// offered for download. Otherwise the item counts as installed only when it has a file
		/// reference.
		/// </summary>
		private static bool IsInstalled(ILibManItem lmi, IManagedLibrary managedLibrary)
		{
			var lib6 = managedLibrary as IManagedLibrary6;
			if (lib6 != null && lib6.SupportsVerification && !lib6.IsVerified())
			{
				return true;
			}
			return lmi.FileReference != null;
		}

		private readonly Dictionary<string, Dictionary<string, IExpression>> _parameterValues = new Dictionary<string, Dictionary<string, IExpression>>();

		/// <summary>
		/// Always returns a dictionary and never null. An unknown name gets an empty table, which
		/// is stored, so the return value can be filled in place. Empty tables are not serialized.
		/// </summary>
		public Dictionary<string, IExpression> GetParameterValues(string itemName)
		{
			Dictionary<string, IExpression> parameters;

			// In this case a code path reached a new library. To enable serialization of
			// parameters we have to create a parameter table if it does not exist yet.
			if (!_parameterValues.TryGetValue(itemName, out parameters))
			{
				_parameterValues[itemName] = parameters = new Dictionary<string, IExpression>();
			}

			return parameters;
		}

		public IEnumerable<string> GetAllLibrariesWithParameterValues()
		{
			return _parameterValues.Where(x => x.Value.Count > 0).Select(x => x.Key);
		}

		[TypeGuid("{21A976B3-7EB8-4F66-8D07-0B988431CC37}")]
		[StorageVersion("3.5.19.0")]
		class ParameterTable : GenericObject2
		{
			[DefaultSerialization("Name")]
			[StorageVersion("3.5.19.0")]
			[DefaultDuplication(DuplicationMethod.Never)]
			public string Name;

			[DefaultSerialization("Values")]
			[StorageVersion("3.5.19.0")]
			[DefaultDuplication(DuplicationMethod.Clone)]
			public List<ParameterValue> Values;

			public static ParameterTable Create(KeyValuePair<string, Dictionary<string, IExpression>> arg)
			{
				return new ParameterTable
				{
					Name = arg.Key,
					Values = arg.Value.OrderBy(x => x.Key).Select(ParameterValue.Create).ToList(),
				};
			}
		}

		[TypeGuid("{91D8A082-920C-473C-B38B-E5DFB9D7AE4C}")]
		[StorageVersion("3.5.19.0")]
		class ParameterValue : GenericObject2
		{
			[DefaultSerialization("Name")]
			[StorageVersion("3.5.19.0")]
			[DefaultDuplication(DuplicationMethod.Never)]
			public string Name;

			[DefaultSerialization("Values")]
			[StorageVersion("3.5.19.0")]
			[DefaultDuplication(DuplicationMethod.Never)]
			public IExpression Value;

			public static ParameterValue Create(KeyValuePair<string, IExpression> arg)
			{
				return new ParameterValue
				{
					Name = arg.Key,
					Value = arg.Value,
				};
			}
		}
	}
}
