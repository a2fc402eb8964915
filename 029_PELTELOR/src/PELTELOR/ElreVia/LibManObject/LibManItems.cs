/*
 * Implements library manager items and the trees built over them. AbstractLibManItem keeps the
 * serialized flags and the root library manager an item belongs to, and leaves one step abstract:
 * finding the installed library the item stands for. ManagedLibManItem looks its own name up in
 * the library manager, while PlaceholderLibManItem asks the placeholder resolver of its root
 * library manager or falls back to its default resolution. Loading, dependency listing and the
 * default namespace all go through that lookup, and a load records a file reference that Release
 * and cloning clear. LibManNode walks dependencies lazily and shares a dependency cache through
 * LibManNodeContextInformation, while LibManNodeStatic holds children added by hand around an
 * existing LibManNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>A library manager entry: its id, name, flags and the library project it is loaded from.</summary>
	public abstract class AbstractLibManItem : GenericObject2, ILibManItem5, IExtendedLibManItemAttributes3
	{
		/// <summary>
		/// Each field here carries a DefaultSerialization name and DuplicationMethod.Copy, unlike
		/// FileReference and the Root properties, which AfterClone and CloneAndAssignRootObject set
		/// by hand.
		/// </summary>
		[DefaultSerialization("Id")] [DefaultDuplication(DuplicationMethod.Copy)] private long _nId;
		[DefaultSerialization("Name")] [DefaultDuplication(DuplicationMethod.Copy)] protected string _stName;
		[DefaultSerialization("SystemLibrary")] [DefaultDuplication(DuplicationMethod.Copy)] private bool _bSystemLibrary;
		[DefaultSerialization("LinkAllContent")] [DefaultDuplication(DuplicationMethod.Copy)] private bool _bLinkAllContent;
		[DefaultSerialization("PublishSymbolsInContainer")] [DefaultDuplication(DuplicationMethod.Copy)] private bool _bPublishSymbolsInContainer;
		[DefaultSerialization("Namespace")] [DefaultDuplication(DuplicationMethod.Copy)] private string _stNamespace;
		[DefaultSerialization("HideWhenReferencedAsDependency")] [DefaultDuplication(DuplicationMethod.Copy)] private bool _bHideWhenReferencedAsDependency;
		[DefaultSerialization("Optional")] [DefaultDuplication(DuplicationMethod.Copy)] private bool _bOptional;
		[DefaultSerialization("QualifiedOnly")] [DefaultDuplication(DuplicationMethod.Copy)] private bool _bQualifiedOnly;

		protected AbstractLibManItem() { }
		/// <summary>
		/// The parameterless constructor leaves Id at 0 and Name null; this one sets both, and
		/// neither has a setter afterwards.
		/// </summary>
		protected AbstractLibManItem(long nId, string stName) { _nId = nId; _stName = stName; }

		public long Id => _nId;
		public string Name => _stName;
		/// <summary>The namespace set for the item, otherwise the library's default namespace.</summary>
		public virtual string Namespace { get => _stNamespace ?? GetDefaultNamespace(); set => _stNamespace = value; }
		public bool HideWhenReferencedAsDependency { get => _bHideWhenReferencedAsDependency; set => _bHideWhenReferencedAsDependency = value; }
		public bool SystemLibrary { get => _bSystemLibrary; set => _bSystemLibrary = value; }
		public bool LinkAllContent { get => _bLinkAllContent; set => _bLinkAllContent = value; }
		public bool PublishSymbolsInContainer { get => _bPublishSymbolsInContainer; set => _bPublishSymbolsInContainer = value; }
		public bool Optional { get => _bOptional; set => _bOptional = value; }
		public bool QualifiedOnly { get => _bQualifiedOnly; set => _bQualifiedOnly = value; }
		public IFileReference FileReference { get; protected set; }

		/// <summary>Parameter values of items saved before they moved to the library manager.</summary>
		[Obsolete("parameters are kept by the library manager")]
		public List<Parameter> ParametersToSerialize { get; set; }

		/// <summary>
		/// Starts at -1 and keeps that value until set, for instance by CloneAndAssignRootObject;
		/// GetDependencies passes it on together with the guid and the root object.
		/// </summary>
		public int RootLibManProjectHandle { get; set; } = -1;
		public Guid RootLibManObjectGuid { get; set; }
		/// <summary>
		/// PlaceholderLibManItem reads its MetaObject to choose between resolving through the root
		/// manager and falling back to the default resolution.
		/// </summary>
		public LibManObject RootLibMan { get; set; }

		public event EventHandler Changed;
		public event EventHandler ContentChanged;
		/// <summary>
		/// Both raise with EventArgs.Empty and do nothing when nobody has subscribed; Changed can
		/// be raised from subclasses, ContentChanged only from within the assembly.
		/// </summary>
		protected void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
		internal void OnContentChanged() => ContentChanged?.Invoke(this, EventArgs.Empty);

		/// <summary>The library this item stands for in that context; null when it cannot be resolved.</summary>
		public abstract IManagedLibrary GetManagedLibrary(ILibraryResolutionContext ctx);

		/// <summary>
		/// Resolves without a context; when no library is found, Namespace yields null unless a
		/// namespace was set explicitly.
		/// </summary>
		private string GetDefaultNamespace()
		{
			var lib = GetManagedLibrary(null);
			return lib == null ? null : Common.GetDefaultNamespace(lib);
		}

		public Exception TryLoad() => TryLoad(null);

		/// <summary>Opens the library project of the resolved library; the error, or null on success.</summary>
		public virtual Exception TryLoad(ILibraryResolutionContext ctx)
		{
			// An unresolved library is reported by returning, not throwing, a
			// ManagedLibraryNotInstalledException built from UnresolvedName, so a placeholder's
			// error names both the placeholder and its default.
			var library = GetManagedLibrary(ctx);
			if (library == null)
				return new ManagedLibraryNotInstalledException(UnresolvedName);
			// Precondition: the resolved library must be the concrete ManagedLibrary, because its
			// Path is read through a cast that throws InvalidCastException for any other
			// IManagedLibrary.
			var stPath = ((ManagedLibrary)library).Path;
			var ex = APEnvironment.LibraryLoader.TryLoadLibrary(library, stPath, null, false);
			// Only a successful load sets FileReference; a failed one leaves it unchanged and
			// hands back the loader's exception.
			if (ex == null)
				FileReference = APEnvironment.LibraryLoader.GetFileReference(stPath);
			return ex;
		}

		protected virtual string UnresolvedName => Name;

		/// <summary>
		/// Throws the very exception that TryLoad returned; use TryLoad to receive it as a value
		/// instead.
		/// </summary>
		public void Load()
		{
			var ex = TryLoad();
			if (ex != null)
				throw ex;
		}

		/// <summary>
		/// Only drops the file reference; the next TryLoad or Load sets it again.
		/// </summary>
		public void Release() => FileReference = null;

		public ILibManItem[] GetDependencies() => GetDependencies(null);

		/// <summary>The items of the library managers of the loaded library.</summary>
		public ILibManItem[] GetDependencies(ILibraryResolutionContext ctx)
		{
			// Resolves first and then loads, which resolves once more; if either step fails the
			// result is an empty array rather than null.
			var library = GetManagedLibrary(ctx);
			if (library == null || TryLoad(ctx) != null)
				return new ILibManItem[0];
			// Passes the root handle, guid and object, together with the library path, to the
			// dependency lookup.
			return APEnvironment.LibraryLoader.LibraryDependencies.GetDependencies(ctx, ((ManagedLibrary)library).Path, RootLibManProjectHandle, RootLibManObjectGuid, RootLibMan);
		}

		/// <summary>
		/// Ignores ctx and makes the same copy as Clone; to give the copy a root, use
		/// CloneAndAssignRootObject.
		/// </summary>
		public ILibManItem Clone(ILibraryResolutionContext ctx) => (ILibManItem)Clone();

		/// <summary>
		/// Sets the root only on the copy; the item being cloned keeps its own root values.
		/// </summary>
		public ILibManItem CloneAndAssignRootObject(ILibraryResolutionContext ctx, int nProjectHandle, Guid objectGuid, LibManObject rootLibMan)
		{
			var clone = (AbstractLibManItem)Clone();
			clone.RootLibManProjectHandle = nProjectHandle;
			clone.RootLibManObjectGuid = objectGuid;
			clone.RootLibMan = rootLibMan;
			return clone;
		}

		/// <summary>
		/// Drops the copied file reference, so a clone reports no FileReference until it is loaded
		/// itself.
		/// </summary>
		public override void AfterClone()
		{
			base.AfterClone();
			FileReference = null;
		}

		/// <summary>A parameter value as items stored it before version 3.5.19.</summary>
		[TypeGuid("{6F8A2C41-3B7D-4E95-A1C6-9D0E2F4B8A73}")]
		public class Parameter : GenericObject2
		{
			[DefaultSerialization("Name")] [DefaultDuplication(DuplicationMethod.Copy)] internal string _stName;
			[DefaultSerialization("Value")] [DefaultDuplication(DuplicationMethod.Copy)] internal IExpression _exp;
		}
	}

	/// <summary>A library entered by its display name ("Title, Version (Company)"; the version may be "*").</summary>
	[TypeGuid("{4C1F7A3E-8B2D-4F60-9E15-A7C3D0B6E284}")]
	[StorageVersion("3.3.0.0")]
	public class ManagedLibManItem : AbstractLibManItem, IManagedLibManItem2
	{
		private ManagedLibManItem() { }
		public ManagedLibManItem(long nId, string stDisplayName) : base(nId, stDisplayName) { }

		public IManagedLibrary ManagedLibrary => GetManagedLibrary(null);

		/// <summary>
		/// With no library manager available, the null-conditional yields null, the same result as
		/// a name that is not found.
		/// </summary>
		public override IManagedLibrary GetManagedLibrary(ILibraryResolutionContext ctx) => APEnvironment.ManagedLibraryMgr?.FindLibrary(ctx, Name, out _);
	}

	/// <summary>A placeholder: its library is the redirection of the library manager or the default resolution.</summary>
	[TypeGuid("{8E3B5D17-2F4A-4C69-B0D8-5A1E7C9F3B46}")]
	[StorageVersion("3.3.0.0")]
	public class PlaceholderLibManItem : AbstractLibManItem, IPlaceholderLibManItem5
	{
		[DefaultSerialization("DefaultResolution")] [DefaultDuplication(DuplicationMethod.Copy)] private string _stDefaultResolution;
		/// <summary>
		/// Starts as PlaceholderResolution.TypeGuid and is serialized, so a saved item keeps the
		/// resolver chosen for it.
		/// </summary>
		[DefaultSerialization("ResolverGuid")] [DefaultDuplication(DuplicationMethod.Copy)] private Guid _resolverGuid = PlaceholderResolution.TypeGuid;

		private PlaceholderLibManItem() { }
		public PlaceholderLibManItem(long nId, string stPlaceholderName, string stDefaultResolution) : base(nId, stPlaceholderName) { _stDefaultResolution = stDefaultResolution; }

		public string PlaceholderName => Name;
		public string DefaultResolution { get => _stDefaultResolution; set => _stDefaultResolution = value; }
		public Guid ResolverGuid { get => _resolverGuid; set => _resolverGuid = value; }
		/// <summary>
		/// Not serialized; GetManagedLibrary fills it each time it resolves through a root library
		/// manager and leaves it unchanged on the fallback path.
		/// </summary>
		public string ResolutionInfo { get; set; }
		/// <summary>
		/// For placeholder Lib with default resolution Lib2, the not-installed error names Lib =
		/// Lib2.
		/// </summary>
		protected override string UnresolvedName => $"{PlaceholderName} = {DefaultResolution}";

		public IManagedLibrary EffectiveResolution => GetManagedLibrary(null);

		public override IManagedLibrary GetManagedLibrary(ILibraryResolutionContext ctx)
		{
			// Without a root library manager object, the default resolution is looked up by name,
			// and an empty default gives null without any lookup.
			var libMan = RootLibMan?.MetaObject;
			if (libMan == null)
				return string.IsNullOrEmpty(DefaultResolution) ? null : APEnvironment.ManagedLibraryMgr?.FindLibrary(ctx, DefaultResolution, out _);
			// Otherwise the resolver receives the root's project handle and object guid, the
			// placeholder name, the default and the resolver guid, and may return another display
			// name; an empty result gives null.
			var stResolution = Common.ResolvePlaceholderLibrary(ctx, libMan.ProjectHandle, libMan.ObjectGuid, PlaceholderName, DefaultResolution, true, ResolverGuid, out var stInfo, out _, out _);
			ResolutionInfo = stInfo;
			return string.IsNullOrEmpty(stResolution) ? null : APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, stResolution, out _);
		}

		/// <summary>The resolutions of this placeholder by devices; devices of this IDE resolve none.</summary>
		public IDictionary<Guid, string> GetDeviceResolutions(ILibraryResolutionContext ctx) => null;
	}

	/// <summary>The attributes of an item, read from whichever interfaces the item offers.</summary>
	public class ExtendedLibManItemAttributes
	{
		public bool SystemLibrary { get; set; }
		public bool PublishSymbolsInContainer { get; set; }
		public bool LinkAllContent { get; set; }
		public bool Optional { get; set; }
		public bool QualifiedOnly { get; set; }

		/// <summary>
		/// A null item yields all false; an item not derived from AbstractLibManItem supplies only
		/// SystemLibrary and, if it offers IExtendedLibManItemAttributes,
		/// PublishSymbolsInContainer, and the rest stay false.
		/// </summary>
		public static ExtendedLibManItemAttributes CreateFromItem(ILibManItem item)
		{
			var abs = item as AbstractLibManItem;
			return new ExtendedLibManItemAttributes
			{
				SystemLibrary = item?.SystemLibrary ?? false,
				PublishSymbolsInContainer = (item as IExtendedLibManItemAttributes)?.PublishSymbolsInContainer ?? false,
				LinkAllContent = abs?.LinkAllContent ?? false,
				Optional = abs?.Optional ?? false,
				QualifiedOnly = abs?.QualifiedOnly ?? false,
			};
		}
	}

	/// <summary>The libraries found during one resolution, so that one walk resolves each name once.</summary>
	public class LibraryResolutionContext : ILibraryResolutionContext
	{
		/// <summary>
		/// Keys compare case-insensitively, so names that differ only in case share one entry.
		/// </summary>
		internal Dictionary<string, IManagedLibrary> FoundLibraries { get; } = new Dictionary<string, IManagedLibrary>(StringComparer.OrdinalIgnoreCase);
	}

	public class FileReference : IFileReference
	{
		private readonly string _stPath;
		public FileReference(string stPath) { _stPath = stPath; }
		/// <summary>
		/// Returns the path given to the constructor unchanged, whatever bResolve says.
		/// </summary>
		public string GetAbsolutePath(bool bResolve) => _stPath;
	}

	/// <summary>A node of the library hierarchy: an item with the library it resolved to; children are its dependencies.</summary>
	public class LibManNode : ILibManNode
	{
		private readonly LibManNodeContextInformation _ci;
		public LibManNode(LibManNode parentNode, IManagedLibrary managedLibrary, ILibManItem item, LibManNodeContextInformation ci)
		{
			ParentNode = parentNode; ManagedLibrary = managedLibrary; Item = item; _ci = ci;
		}
		public LibManNode ParentNode { get; }
		public IManagedLibrary ManagedLibrary { get; }
		public ILibManItem Item { get; }

		public IEnumerable<ILibManNode> ChildNodes
		{
			get
			{
				// A node whose library did not resolve has no children; its item's dependencies
				// are never asked for.
				if (ManagedLibrary == null)
					return Enumerable.Empty<ILibManNode>();
				// Keyed by the library's DisplayName, so two items resolving to the same library
				// share one list computed once; items offering ILibManItem5 are asked with the
				// walk's context.
				if (!_ci.dependencyCache.TryGetValue(ManagedLibrary.DisplayName, out var deps))
					_ci.dependencyCache[ManagedLibrary.DisplayName] = deps = Item is ILibManItem5 i5 ? i5.GetDependencies(_ci.ctx) : Item.GetDependencies();
				// Every read builds new child nodes through LibManObject.CreateLibManNode, with
				// this node as parent and the same context information, and materializes them into
				// a list.
				return deps.Select(d => (ILibManNode)LibManObject.CreateLibManNode(_ci, this, d)).ToList();
			}
		}
	}

	/// <summary>A node of the compact hierarchy: children are added by the walk, not computed.</summary>
	public class LibManNodeStatic : ILibManNode
	{
		private readonly List<ILibManNode> _children = new List<ILibManNode>();
		/// <summary>
		/// Children are only those passed to AddChildNode; adding a child does not set its
		/// ParentNode, which must be set separately.
		/// </summary>
		public LibManNodeStatic(LibManNode node) { LMOrg = node; }
		public LibManNode LMOrg { get; }
		public LibManNodeStatic ParentNode { get; set; }
		public ILibManItem Item => LMOrg.Item;
		public IEnumerable<ILibManNode> ChildNodes => _children;
		public void AddChildNode(LibManNodeStatic node) => _children.Add(node);
	}

	/// <summary>
	/// ChildNodes passes its own instance to every child it creates, so dependencyCache is shared
	/// across the tree and must be non-null before any children are read.
	/// </summary>
	public class LibManNodeContextInformation
	{
		public ILibraryResolutionContext ctx;
		public Dictionary<string, IManagedLibrary> managedLibraryCache;
		public Dictionary<string, ILibManItem[]> dependencyCache;
	}
}
