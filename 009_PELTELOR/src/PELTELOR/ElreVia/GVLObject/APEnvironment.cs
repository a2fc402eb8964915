using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.VarDeclObject;

[assembly: PlugInGuid("{8C4E2A17-9B3D-4F65-A0C8-1D7E5B3F9A42}")]

namespace PELTELOR.ElreVia.GVLObject
{
	/// <summary>
	/// The single instances this plug-in uses, as the host created them; null where no plug-in provides one.
	/// </summary>
	internal static class APEnvironment
	{
		private static readonly Guid GUID_BINARYARCHIVEWRITER = new Guid("{09F6E846-4A4C-42b7-A18A-FC6B591081D8}");
		private static readonly Guid GUID_BINARYARCHIVEREADER = new Guid("{FC219EFA-AD09-425e-9F61-DD7D291245D0}");
		private static readonly Guid GUID_TEXTVARDECLOBJECT = new Guid("{3A5C7E9B-1D2F-4B6A-8C0E-5F7A9B1C3D24}");

		private static T Get<T>() where T : class => SystemInstances.Get(typeof(T).FullName) as T;

		public static IEngine11 Engine => (IEngine11)SystemInstances.Engine;
		public static IObjectManager ObjectMgr => SystemInstances.ObjectManager;
		public static IMessageService MessageService => SystemInstances.MessageService;
		public static ICompilerVersionManager6 CompilerVersionMgr => Get<ICompilerVersionManager6>();
		public static ILanguageModelManager LanguageModelMgr => Get<ILanguageModelManager>();
		public static ILMServiceProvider LMServiceProvider => Get<ILMServiceProvider>();
		public static IDeviceManager DeviceMgr => Get<IDeviceManager>();
		public static ITargetSettingsManager TargetSettingsMgr => Get<ITargetSettingsManager>();
		/// <summary>The storage of the values of persistent variables; no plug-in of this IDE provides one.</summary>
		public static IVarPersistentValueStorage VarPersistentValueStorageOrNull => Get<IVarPersistentValueStorage>();

		public static IVarDeclObject CreateVarDeclObject() => ComponentManager.Singleton.CreateInstance<IVarDeclObject>(GUID_TEXTVARDECLOBJECT);
		public static IArchiveReader CreateNewBinaryArchiveReader() => ComponentManager.Singleton.CreateInstance<IArchiveReader>(GUID_BINARYARCHIVEREADER);
		public static IArchiveWriter CreateNewBinaryArchiveWriter() => ComponentManager.Singleton.CreateInstance<IArchiveWriter>(GUID_BINARYARCHIVEWRITER);
		/// <summary>The host's generic interface extension provider; this host has none (the caller handles null).</summary>
		public static IGenericInterfaceExtensionProvider TryCreateGenericInterfaceExtensionProviderImpl() => null;
	}

	/// <summary>Saves and restores the values of the persistent variables of a list on the controller.</summary>
	public interface IVarPersistentValueStorage
	{
		int SaveActualValues(int nProjectHandle, Guid objectGuid, ISignature2 signature);
		bool RestoreValues(int nProjectHandle, Guid objectGuid);
	}
}
