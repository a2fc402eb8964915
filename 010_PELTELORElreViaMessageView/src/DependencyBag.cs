/*
 * Holds shared single-instance providers, which the component model's singleton injects when the
 * bag is constructed. APEnvironment builds one bag and reads each service through these providers'
 * Value.
 */
namespace PELTELOR.ElreVia.MessageView {
	using PELTELOR.ElreVia.Core;
	using PELTELOR.ElreVia.Core.ComponentModel;
	using PELTELOR.ElreVia.Core.Objects;
	using PELTELOR.ElreVia.Core.Messages;
	using PELTELOR.ElreVia.Core.Options;

	/// <summary>
	/// This class makes the injection done in one place.
	/// </summary>
	internal class DependencyBag : IDependencyInjectable
	{
		public DependencyBag() {
			// Injection starts inside the constructor, so a bag built by APEnvironment's Lazy has
			// already gone through it before any property is read. The private setters stop other
			// code in this assembly from replacing the providers.
			ComponentModel.Singleton.InjectDependencies(this, this.GetType());
		}

		public void InjectionComplete() {
		}

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IObjectManager6> ObjectMgrProvider
		{
			get;
			private set;
		}

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IMessageStorage3> MessageStorageProvider
		{
			get;
			private set;
		}

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IOptionStorage> OptionStorageProvider
		{
			get;
			private set;
		}

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IEngine> EngineProvider
		{
			get;
			private set;
		}

		/// <summary>
		/// This provider and PreCompileMessageCategoryProvider share the provider type and the
		/// attribute settings; only their property names tell them apart.
		/// </summary>
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IMessageCategory> CompilerMessageCategoryProvider
		{
			get;
			private set;
		}

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IMessageCategory> PreCompileMessageCategoryProvider
		{
			get;
			private set;
		}
	}
}
