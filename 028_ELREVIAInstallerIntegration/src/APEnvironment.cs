using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.PackageManagement;

[assembly: PlugInGuid("{3E8A1C52-7B94-4D1F-A6C3-0F5B2D8E9A17}")]

namespace ELREVIA.InstallerIntegration
{
	/// <summary>The host services this plug-in uses, as the host created them; null where none is there.</summary>
	internal static class APEnvironment
	{
		private static T Get<T>() where T : class => SystemInstances.Get(typeof(T).FullName) as T;

		internal static IEngine Engine => SystemInstances.Engine;
		internal static IObjectManager ObjectMgr => SystemInstances.ObjectManager;
		internal static IMessageStorage MessageStorageOrNull => SystemInstances.MessageStorage;
		internal static IOptionStorage OptionStorageOrNull => Get<IOptionStorage>();
		internal static IPackageManager PackageManagerOrNull => Get<IPackageManager>();
		internal static Profile Profile => ComponentManager.Singleton.ActiveProfile;
		internal static string ProfileName => ComponentManager.Singleton.ActiveProfileName;

		/// <summary>The providers of the active plug-ins that name the type GUIDs a project needs.</summary>
		internal static IEnumerable<IRequiredTypeGuidProvider> RequiredTypeGuidProviders =>
			ComponentManager.Singleton.CreateInstances<IRequiredTypeGuidProvider>().ToList();

		/// <summary>The type information of an active plug-in's type, or null when no loaded plug-in provides it.</summary>
		internal static TypeInformation TryGetTypeInformation(Guid typeGuid) => ComponentManager.Singleton.PlugInCache.TryGetTypeInformation(typeGuid);
	}

	/// <summary>Names the type GUIDs that a project needs (a plug-in provides it with a type GUID).</summary>
	public interface IRequiredTypeGuidProvider
	{
		IEnumerable<Guid> GetRequiredTypeGuids(int projectHandle);
	}
}
