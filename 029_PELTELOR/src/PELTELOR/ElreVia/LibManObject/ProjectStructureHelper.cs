/*
 * Locates library manager objects in a project by the object they sit under, creates new ones,
 * adds items to them and reads their library lists. The top-level and application lookups both go
 * through FindLibMan, which matches on the parent guid. GetReferencedLibraries and
 * IsDevicePlaceholder use the top-level manager when the application guid is Guid.Empty.
 * Referenced libraries are filtered by the title and company parsed from their display names. When
 * a library file changes, every item in the primary project that resolves to that file is told its
 * content changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>Finds and creates library managers and their items in a project.</summary>
	internal static class ProjectStructureHelper
	{
		/// <summary>
		/// Takes the first manager whose stub names this parent, so if several share a parent the
		/// order of GetAllLibManObjects decides which one wins. With no match the result is
		/// default(Guid), which is Guid.Empty, and callers test for that.
		/// </summary>
		private static Guid FindLibMan(int nProjectHandle, Guid parentGuid) =>
			MetaObjectSearchingService.GetAllLibManObjects(nProjectHandle).FirstOrDefault(g => APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, g).ParentObjectGuid == parentGuid);

		/// <summary>
		/// Top-level managers are the ones whose parent guid is Guid.Empty.
		/// </summary>
		internal static Guid GetTopLevelLibMan(int nProjectHandle) => FindLibMan(nProjectHandle, Guid.Empty);

		internal static Guid GetApplicationLibMan(int nProjectHandle, Guid applicationObjectGuid) => FindLibMan(nProjectHandle, applicationObjectGuid);

		/// <summary>A new library manager below the application (at the top of the project for Guid.Empty).</summary>
		internal static Guid CreateAndAddNewLibManObjectToApp(int nProjectHandle, Guid applicationObjectGuid) =>
			APEnvironment.ObjectMgr.AddObject(nProjectHandle, applicationObjectGuid, Guid.NewGuid(), new LibManObject(), "Library Manager");

		internal static void AddLibManItemToLibManObject(ILibManItem lmi, ILibManObject lmo, ELoadLibraryParameters eLLParameters)
		{
			// Only AbstractLibManItem carries these flags; any other item is added unchanged.
			if (lmi is AbstractLibManItem abs)
			{
				// Each flag is tested on its own bit, so SystemLibrary | LinkAllContent sets both
				// properties, and a value with neither bit clears both.
				abs.SystemLibrary = (eLLParameters & ELoadLibraryParameters.SystemLibrary) != 0;
				abs.LinkAllContent = (eLLParameters & ELoadLibraryParameters.LinkAllContent) != 0;
			}
			lmo.Add(lmi);
		}

		/// <summary>The item of that display name ("#" and the name: the placeholder of that name).</summary>
		internal static ILibManItem FindLibraryInLibMan(int nProjectHandle, Guid libManGuid, string stDisplayName, bool bPlaceholder)
		{
			// An empty guid, or an object that is not a library manager, gives null rather than an
			// exception.
			if (libManGuid == Guid.Empty || !(APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, libManGuid).Object is ILibManObject libMan))
				return null;
			// For example, "#Foo" with bPlaceholder set matches the placeholder named "Foo".
			// Without bPlaceholder, a leading "#" is kept as part of an ordinary name.
			if (bPlaceholder && stDisplayName.StartsWith("#"))
				return libMan.GetAllLibraries(false).OfType<IPlaceholderLibManItem>().FirstOrDefault(p => p.PlaceholderName == stDisplayName.Substring(1));
			// Placeholders are skipped here, so a placeholder is never returned for a plain name.
			return libMan.GetAllLibraries(false).FirstOrDefault(i => !(i is IPlaceholderLibManItem) && DisplayNameComparer.Singleton.Equals(i.Name, stDisplayName));
		}

		/// <summary>The display names of the libraries (optionally with their dependencies) of the application that match title and company (null: any).</summary>
		internal static string[] GetReferencedLibraries(int nProjectHandle, Guid applicationObjectGuid, string stTitle, string stCompany, bool bRecursive, bool bDoResolution)
		{
			// A Guid.Empty application means the project's top-level library manager; if no
			// manager is found the result is an empty array.
			var libManGuid = applicationObjectGuid == Guid.Empty ? GetTopLevelLibMan(nProjectHandle) : GetApplicationLibMan(nProjectHandle, applicationObjectGuid);
			if (libManGuid == Guid.Empty)
				return new string[0];
			var libMan = (ILibManObject)APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, libManGuid).Object;
			var names = new List<string>();
			foreach (var item in libMan.GetAllLibraries(bRecursive))
			{
				// For a placeholder, resolution gives the display name of the effective
				// resolution, which is null when that is unset. Otherwise the default resolution
				// text is used.
				var stName = item is IPlaceholderLibManItem ph ? (bDoResolution ? ph.EffectiveResolution?.DisplayName : ph.DefaultResolution) : item.Name;
				// With resolution on, a managed item takes the display name of its loaded library;
				// when ManagedLibrary is null it keeps the name found above.
				if (bDoResolution && item is IManagedLibManItem m)
					stName = m.ManagedLibrary?.DisplayName ?? stName;
				// Null names and names that do not parse are dropped. A null title or company
				// matches anything, and set ones are compared ignoring case.
				if (stName != null && Common.ParseDisplayName(stName, out var t, out _, out var c)
					&& (stTitle == null || string.Equals(t, stTitle, StringComparison.OrdinalIgnoreCase)) && (stCompany == null || string.Equals(c, stCompany, StringComparison.OrdinalIgnoreCase)))
					names.Add(stName);
			}
			// A recursive walk can reach one library through several dependents, so duplicates are
			// removed, keeping the first occurrence's position.
			return names.Distinct().ToArray();
		}

		/// <summary>A device is installed when the device repository has its description.</summary>
		internal static bool IsDeviceInstalled(IDeviceObject deviceObject)
		{
			var repository = Core.SystemInstances.Get(typeof(IDeviceRepository).FullName) as IDeviceRepository;
			// A missing repository or a device without identification counts as installed; only a
			// failed repository lookup returns false.
			return repository == null || deviceObject.DeviceIdentification == null || repository.GetDevice(deviceObject.DeviceIdentification, out _) != null;
		}

		internal static bool IsDevicePlaceholder(int nProjectHandle, Guid appObjectGuid, string stPlaceholderName, Guid resolverGuid)
		{
			var libManGuid = appObjectGuid == Guid.Empty ? GetTopLevelLibMan(nProjectHandle) : GetApplicationLibMan(nProjectHandle, appObjectGuid);
			// When there is no library manager, the application guid itself is passed on as the
			// owning object.
			return Common.IsDevicePlaceholder(null, nProjectHandle, libManGuid == Guid.Empty ? appObjectGuid : libManGuid, stPlaceholderName, resolverGuid);
		}

		/// <summary>
		/// Both paths are canonicalized and a separator is appended to the root. So a root
		/// "C:\Repo" matches "C:\Repo\lib" but not "C:\Repo2\lib" or the root itself, ignoring
		/// case.
		/// </summary>
		internal static bool IsInRepository(string stPath, IManagedLibraryRepository repository) =>
			repository.RootFolder != null && stPath != null && Common.CanonicalizePath(stPath).StartsWith(Common.CanonicalizePath(repository.RootFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

		/// <summary>Tells the items of the primary project's library managers that were loaded from that file that their content changed.</summary>
		internal static void RaiseContentChangedEventsIfNecessary(string stPath)
		{
			var primary = APEnvironment.Engine.Projects.PrimaryProject;
			if (primary == null)
				return;
			foreach (var guid in MetaObjectSearchingService.GetAllLibManObjects(primary.Handle))
				foreach (var item in ((ILibManObject)APEnvironment.ObjectMgr.GetObjectToRead(primary.Handle, guid).Object).GetAllLibraries(false).OfType<AbstractLibManItem>())
					if (item.GetManagedLibrary(null) is ManagedLibrary library && string.Equals(Common.CanonicalizePath(library.Path), stPath, StringComparison.OrdinalIgnoreCase))
						item.OnContentChanged();
		}
	}
}
