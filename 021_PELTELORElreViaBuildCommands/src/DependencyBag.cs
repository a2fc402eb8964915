/*
 * Gathers the host services this plug-in uses into properties that the component model fills by
 * dependency injection when the bag is built. APEnvironment creates one bag lazily and reads each
 * service through these providers.
 */
namespace PELTELOR.ElreVia.BuildCommands {
	using PELTELOR.ElreVia.Core;
	using PELTELOR.ElreVia.Core.ComponentModel;
	using PELTELOR.ElreVia.Core.LanguageModel;
	using PELTELOR.ElreVia.Core.Messages;
	using PELTELOR.ElreVia.Core.Objects;
	using PELTELOR.ElreVia.LanguageModelUtilities;

	/// <summary>
	/// This class makes the injection done in one place.
	/// </summary>
	internal class DependencyBag : IDependencyInjectable
	{
		public DependencyBag() {
			// Injection runs inside the constructor, so the provider properties are set once it
			// returns and InjectionComplete has nothing left to do.
			ComponentModel.Singleton.InjectDependencies(this, this.GetType());
		}

		public void InjectionComplete() {
		}

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IEngine> EngineProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ILanguageModelManager> LanguageModelMgrProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IObjectManager> ObjectMgrProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IMessageServiceWithKeys> MessageServiceProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IMessageStorage3> MessageStorageProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ILMServiceProvider> LMServiceProvider { get; private set; }

		/// <summary>
		/// Not shared, unlike the others: APEnvironment.CreateRTSComponentExporter calls Create on
		/// it for a new exporter each time.
		/// </summary>
		[InjectSingleInstance]
		public ISingleInstanceProvider<IRTSComponentExporter3> RTSComponentExporterProvider { get; private set; }
	}
}
