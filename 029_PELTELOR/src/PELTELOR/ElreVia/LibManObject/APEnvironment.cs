/*
 * Gives this plug-in's code the host's single instances and makes a few helper objects. Each
 * getter looks its instance up again on every access, by the full name of its interface. Get turns
 * a found instance of another type into null through as. Several getters then cast the result to a
 * newer interface or a concrete class: a missing instance stays null, but a registered instance of
 * another type throws an InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELREVIA.ProjectLanguageModelProvider;
using ELREVIA.Security.SecurityManager;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.ObjectManagerUtilities;
using PELTELOR.ElreVia.ProjectInfoObject;
using PELTELOR.ElreVia.RequiredLibraryProvider;
using PELTELOR.ElreVia.VersionCompatibilityManager;

[assembly: PlugInGuid("{5D9A3E71-C2B8-4F46-9A0D-7E1B3C5F8D24}")]

namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>
	/// The single instances this plug-in uses, as the host created them; null where no plug-in provides one.
	/// </summary>
	internal static class APEnvironment
	{
		/// <summary>
		/// The component that CreateBinaryArchiveWriter asks the component manager for.
		/// </summary>
		private static readonly Guid GUID_BINARYARCHIVEWRITER = new Guid("{09F6E846-4A4C-42b7-A18A-FC6B591081D8}");

		private static T Get<T>() where T : class => SystemInstances.Get(typeof(T).FullName) as T;

		public static IEngine11 Engine => (IEngine11)SystemInstances.Engine;
		/// <summary>
		/// Prefers the instance registered under the newer interface's name and falls back to the
		/// engine's object manager, cast to that newer interface.
		/// </summary>
		public static IObjectManager6 ObjectMgr => Get<IObjectManager6>() ?? (IObjectManager6)SystemInstances.ObjectManager;
		public static IMessageStorage3 MessageStorage => (IMessageStorage3)SystemInstances.MessageStorage;
		public static IMessageService MessageService => SystemInstances.MessageService;
		public static ICompilerVersionManager6 CompilerVersionMgr => Get<ICompilerVersionManager6>();
		public static ILanguageModelManager LanguageModelMgr => Get<ILanguageModelManager>();
		/// <summary>
		/// The cast to the concrete class throws when the registered loader is another
		/// implementation of the interface.
		/// </summary>
		public static LibraryLoader LibraryLoader => (LibraryLoader)Get<ILibraryLoader>();
		public static UnboundPlaceholderService UnboundPlaceholderService => (UnboundPlaceholderService)Get<IUnboundPlaceholderService>();
		public static IManagedLibraryManager10 ManagedLibraryMgr => (IManagedLibraryManager10)Get<IManagedLibraryManager>();
		public static IDeviceManager DeviceMgr => Get<IDeviceManager>();
		public static ITargetSettingsManager TargetSettingsMgr => Get<ITargetSettingsManager>();
		public static IVersionCompatibilityManager4 VersionCompatibilityManager4OrNull => Get<IVersionCompatibilityManager4>();
		public static IProjectInfoServices ProjectInfoServices => Get<IProjectInfoServices>();
		public static IProjectLanguageModel ProjectLanguageModel => Get<IProjectLanguageModel>();
		public static IRequiredLibraryProvider RequiredLibraryProviderSystemInstance => Get<IRequiredLibraryProvider>();
		public static IObjectManagerUtilities ObjectMgrUtilitiesShared => Get<IObjectManagerUtilities>();
		/// <summary>
		/// Hands out the shared instance instead of a new one, so every caller of either member
		/// gets the same object.
		/// </summary>
		public static IObjectManagerUtilities CreateObjectMgrUtilities() => ObjectMgrUtilitiesShared;

		/// <summary>The server providers of the active plug-ins.</summary>
		public static IEnumerable<ISecureServerProvider> SecureServerProviders =>
			ComponentManager.Singleton.CreateInstances<ISecureServerProvider>().ToList();

		public static IArchiveWriter CreateBinaryArchiveWriter() => ComponentManager.Singleton.CreateInstance<IArchiveWriter>(GUID_BINARYARCHIVEWRITER);

		/// <summary>
		/// Builds the item directly, without asking the component manager.
		/// </summary>
		public static ILibraryDownloadItem CreateLibraryDownloadItem() => new LibraryDownloadItem();
	}
}
