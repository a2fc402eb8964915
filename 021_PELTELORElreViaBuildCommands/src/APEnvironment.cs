namespace PELTELOR.ElreVia.BuildCommands
{
	using System.Windows.Forms;

	using PELTELOR.ElreVia.Core;
	using PELTELOR.ElreVia.Core.LanguageModel;
	using PELTELOR.ElreVia.Core.Messages;
	using PELTELOR.ElreVia.Core.Objects;
	using PELTELOR.ElreVia.LanguageModelUtilities;

	/// <summary>
	/// This class provides access to singleton instances, which are not provided by
	/// the <see cref="PELTELOR.ElreVia.Core.IEngine"/> interface.
	/// </summary>
	internal static class APEnvironment
	{
		private static readonly System.Lazy<DependencyBag> s_bag = new System.Lazy<DependencyBag>(() => new DependencyBag());

		public static IEngine Engine { get { return s_bag.Value.EngineProvider.Value; } }

		/// <summary>The main window, owner of the command's dialog; null without a frame.</summary>
		public static Form FrameForm { get { return Engine.Frame?.Form; } }

		public static ILanguageModelManager LanguageModelMgr { get { return s_bag.Value.LanguageModelMgrProvider.Value; } }

		public static IObjectManager ObjectMgr { get { return s_bag.Value.ObjectMgrProvider.Value; } }

		public static IMessageServiceWithKeys MessageService { get { return s_bag.Value.MessageServiceProvider.Value; } }

		public static IMessageStorage3 MessageStorage { get { return s_bag.Value.MessageStorageProvider.Value; } }

		public static ILMServiceProvider LMServiceProvider { get { return s_bag.Value.LMServiceProvider.Value; } }

		/// <summary>A new exporter of runtime-system files.</summary>
		public static IRTSComponentExporter3 CreateRTSComponentExporter() { return s_bag.Value.RTSComponentExporterProvider.Create(); }
	}
}
