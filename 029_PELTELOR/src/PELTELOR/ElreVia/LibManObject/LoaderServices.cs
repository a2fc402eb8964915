using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>The library projects opened for the applications: path, project handle and file reference.</summary>
	public class LibrariesPerApplicationTable
	{
		private readonly LibraryLoader _libraryLoader;
		private readonly Dictionary<string, IFileReference> _fileReferences = new Dictionary<string, IFileReference>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<Tuple<int, Guid>, HashSet<string>> _librariesPerApplication = new Dictionary<Tuple<int, Guid>, HashSet<string>>();

		public LibrariesPerApplicationTable(LibraryLoader libraryLoader) { _libraryLoader = libraryLoader; }

		public Dictionary<string, int> ProjectHandles { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public void AddToTable(string stPath, int nProjectHandle, IFileReference fileReference)
		{
			ProjectHandles[stPath] = nProjectHandle;
			_fileReferences[stPath] = fileReference ?? new FileReference(stPath);
		}

		public bool AlreadyLoaded(string stPath) => stPath != null && ProjectHandles.ContainsKey(stPath);

		public IFileReference GetFileReference(string stPath)
		{
			stPath = Common.CanonicalizePath(stPath);
			return stPath != null && _fileReferences.TryGetValue(stPath, out var fr) ? fr : null;
		}

		public int GetProjectHandle(string stPath)
		{
			stPath = Common.CanonicalizePath(stPath);
			return stPath != null && ProjectHandles.TryGetValue(stPath, out var h) ? h : -1;
		}

		/// <summary>Whether a version of that library is open.</summary>
		public bool LibraryIsOpen(string stTitle, string stCompany) =>
			ProjectHandles.Values.Select(h => APEnvironment.Engine.Projects.GetProjectByHandle(h)?.Id).Any(id =>
				id != null && Common.ParseDisplayName(id, out var t, out _, out var c)
				&& string.Equals(t, stTitle, StringComparison.OrdinalIgnoreCase) && string.Equals(c, stCompany, StringComparison.OrdinalIgnoreCase));

		/// <summary>Records the libraries that the library manager's items resolve to now.</summary>
		public void UpdateLibrariesPerApplication(ILibraryResolutionContext ctx, LibManObject libMan)
		{
			if (libMan.MetaObject == null)
				return;
			var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in libMan.GetAllLibraries(true).OfType<AbstractLibManItem>())
				if (item.GetManagedLibrary(ctx) is ManagedLibrary library)
					paths.Add(Common.CanonicalizePath(library.Path));
			_librariesPerApplication[Tuple.Create(libMan.MetaObject.ProjectHandle, libMan.MetaObject.ParentObjectGuid)] = paths;
		}

		public void RemoveLibrariesPerApplication(int nProjectHandle, Guid applicationGuid) =>
			_librariesPerApplication.Remove(Tuple.Create(nProjectHandle, applicationGuid));

		/// <summary>The loaded (not temporary) libraries that no library manager of the project uses.</summary>
		public IEnumerable<string> GetUnusedLibrariesOfProject(int nProjectHandle)
		{
			var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (APEnvironment.ObjectMgr.ExistsProject(nProjectHandle))
			{
				var ctx = _libraryLoader.CreateResolutionContext();
				foreach (var guid in MetaObjectSearchingService.GetAllLibManObjects(nProjectHandle))
					if (APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, guid).Object is LibManObject libMan)
						UpdateLibrariesPerApplication(ctx, libMan);
			}
			foreach (var entry in _librariesPerApplication.Where(e => e.Key.Item1 == nProjectHandle))
				used.UnionWith(entry.Value);
			// libraries used by loaded libraries stay as well
			foreach (var entry in _librariesPerApplication.Where(e => ProjectHandles.Values.Contains(e.Key.Item1)))
				used.UnionWith(entry.Value);
			return ProjectHandles.Keys.Where(p => !used.Contains(p) && APEnvironment.Engine.Projects.GetProjectByHandle(ProjectHandles[p])?.Id?.StartsWith("<TEMPORARY>:") != true).ToList();
		}

		/// <summary>Closes the library project and forgets it.</summary>
		public void UnloadLibrary(string stPath)
		{
			if (stPath == null || !ProjectHandles.TryGetValue(stPath, out var h))
				return;
			APEnvironment.Engine.Projects.GetProjectByHandle(h)?.Close();
			ProjectHandles.Remove(stPath);
			_fileReferences.Remove(stPath);
			foreach (var key in _librariesPerApplication.Keys.Where(k => k.Item1 == h).ToList())
				_librariesPerApplication.Remove(key);
		}

		/// <summary>Forgets the library projects that were closed by others.</summary>
		public void HandlePendingLibraryChanges()
		{
			foreach (var stPath in ProjectHandles.Where(p => !APEnvironment.ObjectMgr.ExistsProject(p.Value)).Select(p => p.Key).ToList())
			{
				ProjectHandles.Remove(stPath);
				_fileReferences.Remove(stPath);
			}
		}

		public void Clear()
		{
			foreach (var stPath in ProjectHandles.Keys.ToList())
				UnloadLibrary(stPath);
			_librariesPerApplication.Clear();
		}
	}

	/// <summary>The dependencies of loaded libraries: the items of their library managers, per library path.</summary>
	public class LibraryDependencies
	{
		private readonly Dictionary<string, ILibManItem[]> _dependencies = new Dictionary<string, ILibManItem[]>(StringComparer.OrdinalIgnoreCase);

		public ILibManItem[] GetDependencies(ILibraryResolutionContext ctx, string stPath, int nRootProjectHandle, Guid rootObjectGuid, LibManObject rootLibMan)
		{
			stPath = Common.CanonicalizePath(stPath);
			if (!_dependencies.TryGetValue(stPath, out var items))
			{
				int h = APEnvironment.LibraryLoader.GetProjectHandle(stPath);
				if (h < 0)
					return new ILibManItem[0];
				items = MetaObjectSearchingService.GetAllLibManObjects(h)
					.SelectMany(g => ((ILibManObject)APEnvironment.ObjectMgr.GetObjectToRead(h, g).Object).GetAllLibraries(false)).ToArray();
				_dependencies[stPath] = items;
			}
			// bound to the library manager of the root project, so that its redirections resolve the placeholders
			return items.Select(i => i is AbstractLibManItem a ? a.CloneAndAssignRootObject(ctx, nRootProjectHandle, rootObjectGuid, rootLibMan) : i).ToArray();
		}

		public void RemoveDependency(string stPath) { if (stPath != null) _dependencies.Remove(stPath); }

		public void ClearDependencies() => _dependencies.Clear();
	}

	/// <summary>Opens a library project for the loader.</summary>
	internal static class ProjectLoaderService
	{
		/// <summary>The library's project opened from the path; a library whose signature is not verified is refused.</summary>
		internal static Exception TryLoadLibraryInternal(IManagedLibrary library, string stPath, out bool bLoadedWithAutoUpgrade, out IProject libraryProject, out IFileReference fileReference)
		{
			bLoadedWithAutoUpgrade = false;
			libraryProject = null;
			fileReference = null;
			try
			{
				if (library is IManagedLibrary6 lib6 && lib6.SupportsVerification && !lib6.IsVerified())
					return new ManagedLibraryNotVerifiedException(library.DisplayName);
				if (!File.Exists(stPath))
					return new FileNotFoundException("The library file was not found.", stPath);
				libraryProject = APEnvironment.Engine.Projects.OpenProject(stPath, Array.Empty<Guid>());
				fileReference = new FileReference(stPath);
				return null;
			}
			catch (Exception ex)
			{
				return new ManagedLibraryLoadException(ex);
			}
		}
	}

	/// <summary>Hands the language models of the library managers to the language model.</summary>
	public class LanguageModelProvider
	{
		private readonly LibraryLoader _libraryLoader;
		public LanguageModelProvider(LibraryLoader libraryLoader) { _libraryLoader = libraryLoader; }

		/// <summary>Whether the libraries of the primary project have been loaded completely.</summary>
		public bool LibrariesLoaded { get; set; }

		/// <summary>Finishes loading a library project; a project loaded lazily is finished now when asked to.</summary>
		public Exception HandleLanguageModelProvision(IManagedLibrary library, bool bLoadLMImmediately, IProject libraryProject, bool bLoadedWithAutoUpgrade)
		{
			try
			{
				if (bLoadLMImmediately)
					APEnvironment.ObjectMgr.FinishLoadProject(libraryProject.Handle);
				return null;
			}
			catch (Exception ex)
			{
				return ex;
			}
		}

		public void UpdateLanguageModelOfAllLibraryManagers() => UpdateLanguageModelOfAllLibraryManagers(false);

		/// <summary>Tells the engine that the language model of each library manager of the primary project changed.</summary>
		public void UpdateLanguageModelOfAllLibraryManagers(bool bIncludeLibraries)
		{
			var primary = APEnvironment.Engine.Projects.PrimaryProject;
			if (primary == null)
				return;
			var handles = new List<int> { primary.Handle };
			if (bIncludeLibraries)
				handles.AddRange(_libraryLoader.LibrariesPerApplicationTable.ProjectHandles.Values);
			foreach (var h in handles.Where(APEnvironment.ObjectMgr.ExistsProject))
				foreach (var guid in MetaObjectSearchingService.GetAllLibManObjects(h))
					APEnvironment.Engine.UpdateLanguageModel(h, guid);
		}

		/// <summary>The stream of that auxiliary entry of the compiled library project.</summary>
		public Stream GetLmmStream(int nProjectHandle, string stProjectId, string stEntryName)
		{
			if (!APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(nProjectHandle, stEntryName))
				return null;
			var stream = new MemoryStream();
			APEnvironment.ObjectMgr.GetAuxiliaryFileEntry(nProjectHandle, stEntryName, stream);
			stream.Position = 0;
			return stream;
		}
	}

	/// <summary>Completes the loading of libraries while the IDE is idle.</summary>
	public class LazyLibraryLoader
	{
		public void OnAllSystemInstancesAvailable() => Application.Idle += (s, e) => APEnvironment.LibraryLoader?.OnApplicationIdle();
	}

	/// <summary>Follows the project changes that concern the library loader.</summary>
	public class LibraryLoaderEventWatcher
	{
		private readonly LibraryLoader _libraryLoader;
		private readonly LanguageModelProvider _languageModelProvider;

		public LibraryLoaderEventWatcher(LibraryLoader libraryLoader, LanguageModelProvider languageModelProvider)
		{
			_libraryLoader = libraryLoader;
			_languageModelProvider = languageModelProvider;
		}

		public void OnAllSystemInstancesAvailable()
		{
			APEnvironment.ObjectMgr.ObjectRemoved += (s, e) =>
			{
				if (e.MetaObject?.Object is ILibManObject && APEnvironment.Engine.Projects.PrimaryProject?.Handle == e.MetaObject.ProjectHandle)
					_libraryLoader.CloseUnusedLibraryProjects(e.MetaObject.ProjectHandle);
			};
			// the libraries of a project are loaded when it becomes the primary project
			APEnvironment.Engine.Projects.PrimaryProjectSwitched += (oldProject, newProject) =>
			{
				if (newProject != null)
					_libraryLoader.BasicLoadingService.LoadAllLibrariesForProject(newProject.Handle);
			};
			APEnvironment.ObjectMgr.ProjectClosing += (s, e) =>
			{
				if (APEnvironment.Engine.Projects.PrimaryProject?.Handle == e.ProjectHandle)
					_libraryLoader.Reset();
			};
		}
	}

	/// <summary>A library that could not be loaded for an item of a library manager.</summary>
	public class UnavailableLibrary
	{
		public UnavailableLibrary(string stName, Exception reason, int nProjectHandle, Guid libManObjectGuid, long nItemId)
		{
			Name = stName; Reason = reason; ProjectHandle = nProjectHandle; LibManObjectGuid = libManObjectGuid; ItemId = nItemId;
		}
		public string Name { get; }
		public Exception Reason { get; }
		public int ProjectHandle { get; }
		public Guid LibManObjectGuid { get; }
		public long ItemId { get; }

		public override bool Equals(object obj) => obj is UnavailableLibrary u && u.Name == Name && u.ProjectHandle == ProjectHandle && u.LibManObjectGuid == LibManObjectGuid && u.ItemId == ItemId && u.Reason?.Message == Reason?.Message;
		public override int GetHashCode() => (Name ?? string.Empty).GetHashCode() ^ LibManObjectGuid.GetHashCode() ^ ItemId.GetHashCode();
	}

	public class LibManObjectMessageCategory : IMessageCategory
	{
		public static readonly LibManObjectMessageCategory Singleton = new LibManObjectMessageCategory();
		public string Text => APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "LibManObjectMessageCategory");
	}

	/// <summary>"Library ... could not be opened", at the library manager that lists it.</summary>
	public class CouldNotOpenLibraryMessage : IMessage
	{
		public CouldNotOpenLibraryMessage(UnavailableLibrary library, IMessageCategory category) { Library = library; Category = category; }
		public UnavailableLibrary Library { get; }
		public IMessageCategory Category { get; }
		public string Text => string.Format(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "CouldNotOpenLibrary"), Library.Name, Library.Reason?.Message);
		public Severity Severity => Severity.Error;
		public int ProjectHandle => Library.ProjectHandle;
		public Guid ObjectGuid => Library.LibManObjectGuid;
		public long Position => Library.ItemId;
	}

	public class LibraryReloadedMessage : IMessage
	{
		public LibraryReloadedMessage(string stDisplayName) { DisplayName = stDisplayName; }
		public string DisplayName { get; }
		public string Text => string.Format(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "LibraryReloaded"), DisplayName);
		public Severity Severity => Severity.Information;
		public int ProjectHandle => -1;
		public Guid ObjectGuid => Guid.Empty;
		public long Position => 0;
	}

	/// <summary>A dongle that a loaded library needs came or went: the library managers hand over their models again.</summary>
	internal static class DongleChangedHandler
	{
		internal static void HandleDongleChangedStatic(Core.External.DongleWatcherEventArgs e, LanguageModelProvider languageModelProvider) =>
			languageModelProvider.UpdateLanguageModelOfAllLibraryManagers(true);
	}

	/// <summary>A placeholder resolution postponed until the environment update is finalized.</summary>
	public class PlaceholderResolutionItem
	{
		public PlaceholderResolutionItem(int nHandle, Guid objectGuid, ILibManItem item, HashSet<string> filter) { Handle = nHandle; ObjectGuid = objectGuid; Item = item; Filter = filter; }
		public int Handle { get; }
		public Guid ObjectGuid { get; }
		public ILibManItem Item { get; }
		public HashSet<string> Filter { get; }
		public override bool Equals(object obj) => obj is PlaceholderResolutionItem p && p.Handle == Handle && p.ObjectGuid == ObjectGuid && p.Item?.Id == Item?.Id;
		public override int GetHashCode() => Handle ^ ObjectGuid.GetHashCode() ^ (Item?.Id.GetHashCode() ?? 0);
	}

	/// <summary>The type of the standard placeholder resolver (redirection, then default resolution).</summary>
	public static class PlaceholderResolution { public static readonly Guid TypeGuid = new Guid("{B3A4C3A0-D3F9-4C5B-9F65-1E2A4B0C8D71}"); }

	/// <summary>The type of the resolver of managed items treated as placeholders (the display name maps to itself).</summary>
	public static class MappingResolution { public static readonly Guid TypeGuid = new Guid("{7D1E5F93-0C2A-4B68-A4E7-3F9B6C8D2A15}"); }

	/// <summary>Resolves a placeholder of the library manager of an application.</summary>
	public class PlaceholderResolutionService
	{
		private readonly int _nProjectHandle;
		private readonly Guid _appObjectGuid;
		private readonly string _stPlaceholderName, _stDefaultResolution;
		private readonly bool _bConsiderRedirection;
		private readonly Guid _resolverGuid;

		public PlaceholderResolutionService(int nProjectHandle, Guid appObjectGuid, string stPlaceholderName, string stDefaultResolution, bool bConsiderRedirection, Guid resolverGuid)
		{
			_nProjectHandle = nProjectHandle; _appObjectGuid = appObjectGuid; _stPlaceholderName = stPlaceholderName;
			_stDefaultResolution = stDefaultResolution; _bConsiderRedirection = bConsiderRedirection; _resolverGuid = resolverGuid;
		}

		public string ResolutionInfo { get; private set; }
		public bool HasBeenRedirected { get; private set; }
		public string ResolutionWithPreservedAsterisk { get; private set; }

		public string ResolvePlaceholderLibrary()
		{
			var libManGuid = _appObjectGuid == Guid.Empty ? ProjectStructureHelper.GetTopLevelLibMan(_nProjectHandle) : ProjectStructureHelper.GetApplicationLibMan(_nProjectHandle, _appObjectGuid);
			var stResolution = Common.ResolvePlaceholderLibrary(null, _nProjectHandle, libManGuid, _stPlaceholderName, _stDefaultResolution, _bConsiderRedirection, _resolverGuid,
				out var stInfo, out var bRedirected, out var stWithAsterisk);
			ResolutionInfo = stInfo; HasBeenRedirected = bRedirected; ResolutionWithPreservedAsterisk = stWithAsterisk;
			return stResolution;
		}
	}

	/// <summary>Removes the redirections that only repeated a device's placeholder resolutions.</summary>
	internal static class RedirectionsRemover
	{
		internal static void RemoveRedirectionsIfRequired(IProject project, IList<Tuple<string, string>> devicePlaceholders, Guid deviceGuid)
		{
			if (devicePlaceholders == null)
				return;
			foreach (var libManGuid in MetaObjectSearchingService.GetAllLibMansOfDevice(project.Handle, MetaObjectSearchingService.GetParentPlcGuid(project.Handle, deviceGuid)))
			{
				var mo = APEnvironment.ObjectMgr.GetObjectToRead(project.Handle, libManGuid);
				var redirection = (mo.Object as ILibManObject5)?.PlaceholderRedirection;
				var stale = devicePlaceholders.Where(p => redirection?.GetRedirectedPlaceholderResolution(p.Item1) == p.Item2).ToList();
				if (stale.Count == 0)
					continue;
				mo = APEnvironment.ObjectMgr.GetObjectToModify(project.Handle, libManGuid);
				try
				{
					foreach (var p in stale)
						((ILibManObject5)mo.Object).PlaceholderRedirection.SetRedirectedPlaceholderResolution(p.Item1, null);
				}
				finally
				{
					APEnvironment.ObjectMgr.SetObject(mo, true, null);
				}
			}
		}
	}

	/// <summary>The dependencies of a project: the display names of all libraries its library managers reach.</summary>
	internal static class ManagedLibraryDependency
	{
		internal static IEnumerable<string> GetCachedDependencies(ILibraryResolutionContext ctx, int nProjectHandle) =>
			MetaObjectSearchingService.GetAllLibManObjects(nProjectHandle)
				.SelectMany(g => ((ILibManObject)APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, g).Object).GetAllLibraries(false))
				.Select(i => i.Name).Distinct().ToList();
	}

	internal static class LoadAndSaveOptionsHelper
	{
		/// <summary>Libraries are loaded in the background only by an IDE that compiles in the background; this one does not.</summary>
		internal static bool EnableBackgroundLoading => false;
	}

	/// <summary>The library download options: the servers and the disabled ones (option storage "LibraryDownload").</summary>
	internal static class LibraryDownloadOptionsHelper
	{
		private static Core.Options.IOptionKey Key => (SystemInstances.Get(typeof(Core.Options.IOptionStorage).FullName) as Core.Options.IOptionStorage)?.GetRootKey(Core.Options.OptionRoot.HKLM).CreateSubKey("LibraryDownload");
		private static IEnumerable<object> List(string stName) => ((Key?[stName] as string) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		internal static IEnumerable<object> LibraryDownloadServers => List("Servers");
		internal static IEnumerable<object> LibraryDownloadDisabledServers => List("DisabledServers");
		internal static bool LibraryDownloadNotSupported => Key?["NotSupported"] is bool b && b;
	}
}
