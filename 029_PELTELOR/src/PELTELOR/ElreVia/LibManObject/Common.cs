using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.PlcLogicObject;

namespace PELTELOR.ElreVia.LibManObject
{
	internal static class Common
	{
		/// <summary>The object GUID of the project information of every project.</summary>
		internal static readonly Guid GUID_PROJECTINFOOBJECT = new Guid("{085AFE48-C5D8-4ea5-AB0D-2C6A6C07C7B4}");

		private static long s_nLastItemId = DateTime.UtcNow.Ticks;

		/// <summary>A new id, unique in this process and across sessions (time based).</summary>
		internal static long CreateItemId() => Interlocked.Increment(ref s_nLastItemId);

		internal static readonly DongleWatcher DongleWatcher = new DongleWatcher();

		/// <summary>Managed items are given to the language model as placeholders resolving to themselves.</summary>
		internal static bool TreatManagedLibManItemsAsPlaceholders => APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0);

		internal static bool UseDisplayNameAsPlaceholderName() => APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4);

		internal static string CanonicalizePath(string stPath) => string.IsNullOrEmpty(stPath) ? null : Path.GetFullPath(stPath);

		internal static string GetDefaultNamespace(IManagedLibrary library) =>
			(library as ManagedLibrary)?.DefaultNamespace is string ns && ns.Length > 0 ? ns : library.ProjectInfo?.GetValue("DefaultNamespace") as string ?? library.Title;

		private static readonly Regex s_displayName = new Regex(@"^\s*(?<title>[^,]+?)\s*,\s*(?<version>[^\s(]+)\s*(\((?<company>[^)]*)\))?\s*$");

		/// <summary>Splits "Title, Version (Company)"; the version "*" means the newest, "=" that of the container.</summary>
		internal static bool ParseDisplayName(string stDisplayName, out string stTitle, out AbstractVersion version, out string stCompany)
		{
			stTitle = null; version = null; stCompany = null;
			var m = stDisplayName == null ? Match.Empty : s_displayName.Match(stDisplayName);
			if (!m.Success)
				return false;
			var stVersion = m.Groups["version"].Value;
			if (stVersion == "*") version = new NewestVersion();
			else if (stVersion == "=") version = new SameAsContainerVersion();
			else if (Version.TryParse(stVersion, out var v)) version = new ExactVersion(v);
			else return false;
			stTitle = m.Groups["title"].Value;
			stCompany = m.Groups["company"].Success ? m.Groups["company"].Value : null;
			return true;
		}

		internal static IEnumerable<uint> ParseFirmCodes(string stFirmCodes) =>
			(stFirmCodes ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => uint.Parse(s.Trim())).ToList();

		/// <summary>
		/// The display name a placeholder of that library manager resolves to: its redirection (when considered), else
		/// the default resolution; "*" is replaced by the newest installed version. Null when nothing resolves.
		/// </summary>
		internal static string ResolvePlaceholderLibrary(ILibraryResolutionContext ctx, int nProjectHandle, Guid libManGuid, string stPlaceholderName, string stDefaultResolution,
			bool bConsiderRedirection, Guid resolverGuid, out string stResolutionInfo, out bool bHasBeenRedirected, out string stResolutionWithPreservedAsterisk)
		{
			stResolutionInfo = null; bHasBeenRedirected = false; stResolutionWithPreservedAsterisk = null;
			string stResolution = null;
			if (bConsiderRedirection && libManGuid != Guid.Empty && APEnvironment.ObjectMgr.ExistsObject(nProjectHandle, libManGuid)
				&& APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, libManGuid).Object is ILibManObject5 libMan)
			{
				stResolution = libMan.PlaceholderRedirection.GetRedirectedPlaceholderResolution(stPlaceholderName);
				bHasBeenRedirected = !string.IsNullOrEmpty(stResolution);
			}
			if (string.IsNullOrEmpty(stResolution))
				stResolution = stDefaultResolution;
			if (string.IsNullOrEmpty(stResolution))
			{
				stResolutionInfo = $"The placeholder '{stPlaceholderName}' is not resolved.";
				return null;
			}
			stResolutionWithPreservedAsterisk = stResolution;
			if (stResolution.Contains("*"))
			{
				var library = APEnvironment.ManagedLibraryMgr.FindLibrary(ctx, stResolution, out _);
				if (library == null)
				{
					stResolutionInfo = $"No library is installed for '{stResolution}'.";
					return null;
				}
				stResolution = library.DisplayName;
			}
			stResolutionInfo = bHasBeenRedirected ? $"Redirected to '{stResolution}'." : $"Resolved to '{stResolution}'.";
			return stResolution;
		}

		internal static IPlaceholderLibManItem FindPlaceholderLibraryInLibMan(int nProjectHandle, Guid libManGuid, string stPlaceholderName, Guid resolverGuid) =>
			(APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, libManGuid).Object as ILibManObject)?.GetAllLibraries(false).OfType<IPlaceholderLibManItem>()
				.FirstOrDefault(p => p.PlaceholderName == stPlaceholderName && Resolver((p as IPlaceholderLibManItem2)?.ResolverGuid ?? Guid.Empty) == Resolver(resolverGuid));

		private static Guid Resolver(Guid resolverGuid) => resolverGuid == Guid.Empty ? PlaceholderResolution.TypeGuid : resolverGuid;

		/// <summary>Whether a device above the library manager defines the placeholder in its target settings.</summary>
		internal static bool IsDevicePlaceholder(ILibraryResolutionContext ctx, int nProjectHandle, Guid libManGuid, string stPlaceholderName, Guid resolverGuid)
		{
			var device = APEnvironment.DeviceMgr?.GetPlcDevice(nProjectHandle, libManGuid);
			var ident = device == null ? null : GetDeviceIdentification(device);
			var section = ident == null ? null : APEnvironment.TargetSettingsMgr?.Settings.GetTargetSettingsById(ident)?.Sections?["library-management"]?.SubSections?["placeholder-libraries"];
			return section?.Settings?.Cast<Core.TargetSettings.ITargetSetting>().Any(s => s.Name == stPlaceholderName) == true;
		}

		internal static IDeviceIdentification GetDeviceIdentification(IMetaObjectStub stub) =>
			(APEnvironment.ObjectMgr.GetObjectToRead(stub.ProjectHandle, stub.ObjectGuid).Object as IDeviceObject)?.DeviceIdentification;

		/// <summary>The nearest device object above the object; null when there is none.</summary>
		internal static IDeviceObject GetParentDeviceObject(int nProjectHandle, Guid objectGuid)
		{
			for (var g = objectGuid; g != Guid.Empty && APEnvironment.ObjectMgr.ExistsObject(nProjectHandle, g);)
			{
				var stub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, g);
				if (typeof(IDeviceObject).IsAssignableFrom(stub.ObjectType))
					return (IDeviceObject)APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, g).Object;
				g = stub.ParentObjectGuid;
			}
			return null;
		}

		/// <summary>A library manager lies at the top of the project or directly below an application or PLC logic.</summary>
		internal static bool AcceptsParentObject(int nProjectHandle, IObject parentObject) =>
			parentObject == null || parentObject is IApplicationObject || parentObject is IPlcLogicObject;

		internal static bool AcceptsChildObject(Type childObjectType) => false;

		internal static int CheckRelationships(int nProjectHandle, IObject parentObject, IObject[] childObjects) =>
			(AcceptsParentObject(nProjectHandle, parentObject) ? 0 : 1) + (childObjects?.Length ?? 0);
	}

	/// <summary>
	/// Watches the dongles the loaded libraries need. This IDE reaches no dongle runtime: no dongle is ever
	/// reported present, so no change is ever signalled and the licence checks of the libraries stay in force.
	/// </summary>
	internal class DongleWatcher
	{
		private readonly HashSet<Tuple<uint, uint>> _watched = new HashSet<Tuple<uint, uint>>();
		internal void StartWatching(uint nFirmCode, uint nProductCode, IEnumerable<uint> alternativeFirmCodes)
		{
			_watched.Add(Tuple.Create(nFirmCode, nProductCode));
			foreach (var nFirm in alternativeFirmCodes ?? Enumerable.Empty<uint>())
				_watched.Add(Tuple.Create(nFirm, nProductCode));
		}
		internal void StopWatchingAll() => _watched.Clear();
	}

	/// <summary>Finds the library managers and devices of a project.</summary>
	internal static class MetaObjectSearchingService
	{
		internal static IEnumerable<Guid> GetAllObjectGuids<T>(int nProjectHandle) =>
			APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle).Where(g => typeof(T).IsAssignableFrom(APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, g).ObjectType)).ToList();

		internal static IList<Guid> GetAllLibManObjects(int nProjectHandle) => GetAllObjectGuids<ILibManObject>(nProjectHandle).ToList();

		/// <summary>The PLC logic below the device (the device itself when it has none).</summary>
		internal static Guid GetParentPlcGuid(int nProjectHandle, Guid deviceGuid) =>
			APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, deviceGuid).SubObjectGuids
				.FirstOrDefault(g => typeof(IPlcLogicObject).IsAssignableFrom(APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, g).ObjectType)) is Guid plc && plc != Guid.Empty ? plc : deviceGuid;

		/// <summary>The library managers anywhere below that object.</summary>
		internal static IEnumerable<Guid> GetAllLibMansOfDevice(int nProjectHandle, Guid objectGuid)
		{
			var result = new List<Guid>();
			foreach (var sub in APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, objectGuid).SubObjectGuids)
			{
				if (typeof(ILibManObject).IsAssignableFrom(APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, sub).ObjectType))
					result.Add(sub);
				result.AddRange(GetAllLibMansOfDevice(nProjectHandle, sub));
			}
			return result;
		}
	}

	/// <summary>Merges a library manager into another: the items the target lacks and the redirections.</summary>
	internal class LibManObjectMerger : IObjectMerger
	{
		public void Merge(IObject sourceObject, int nTargetProjectHandle, Guid targetObjectGuid)
		{
			var source = (LibManObject)sourceObject;
			var mo = APEnvironment.ObjectMgr.GetObjectToModify(nTargetProjectHandle, targetObjectGuid);
			try
			{
				var target = (LibManObject)mo.Object;
				var names = new HashSet<string>(target.GetAllLibraries(false).Select(i => i.Name));
				foreach (var item in source.GetAllLibraries(false).Where(i => !names.Contains(i.Name)))
					target.Add((ILibManItem)item.Clone());
				foreach (var stName in source.GetRedirectedPlaceholderNames())
					target.SetRedirectedPlaceholderResolution(stName, source.GetRedirectedPlaceholderResolution(stName));
			}
			finally
			{
				APEnvironment.ObjectMgr.SetObject(mo, true, null);
			}
		}
	}
}
