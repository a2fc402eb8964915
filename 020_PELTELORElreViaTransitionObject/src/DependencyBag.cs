/*
 * Holds the provider objects that APEnvironment reads its services through. Construction asks the
 * component model's singleton to fill every attributed property of this instance for its runtime
 * type, and the private setters exist for that injection. Shared single-instance providers expose
 * one common service through Value. The optional ones are allowed to be absent. The any-instance
 * and multiple-instance providers create factories on demand. InjectionComplete is the
 * IDependencyInjectable callback and does nothing here.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Refactoring;
using PELTELOR.ElreVia.ProjectCompare;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.ProjectLocalization;

namespace PELTELOR.ElreVia.TransitionObject
{
	internal class DependencyBag : IDependencyInjectable
	{
		/// <summary>
		/// Injection is started from the constructor, so APEnvironment's Lazy only hands out the
		/// bag after this call returns.
		/// </summary>
		public DependencyBag()
		{
			ComponentModel.Singleton.InjectDependencies(this, GetType());
		}

		public void InjectionComplete()
		{
		}

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<IOptionStorage> OptionStorageProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<ILanguageModelManager22> LanguageModelMgrProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<IObjectManager> ObjectMgrProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<IEngine11> EngineProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<ICompilerVersionManager6> CompilerVersionMgrProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<IRefactoringService> RefactoringServiceProvider { get; private set; }

		/// <summary>
		/// Optional: the bag may be built without this provider being available.
		/// </summary>
		[InjectSingleInstance(Optional=true)]
		public ISingleInstanceProvider<IGenericInterfaceExtensionProvider> GenericInterfaceExtensionProviderImplProvider { get; private set; }

		/// <summary>
		/// Creates one instance chosen by a type guid, as used by
		/// APEnvironment.CreateImplementationObjectFactory.
		/// </summary>
		[InjectAnyInstance]
		public IAnyInstanceProvider<IImplementationObjectFactory> AnyImplementationObjectFactoryProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<IObjectComparer> GenericEmbeddedObjectComparerProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<IGenericEmbeddedObject3WayMerger> GenericEmbeddedObject3WayMergerProvider { get; private set; }

		/// <summary>
		/// Yields the whole set of factories for CreateImplementationObjectFactories. Unlike the
		/// any-instance provider for the same interface, it is marked optional.
		/// </summary>
		[InjectMultipleInstances(Optional=true)]
		public IMultipleInstancesProvider<IImplementationObjectFactory> ImplementationObjectFactoriesProvider { get; private set; }

		/// <summary>
		/// The only provider injected as both shared and optional.
		/// </summary>
		[InjectSingleInstance(Shared=true, Optional=true)]
		public ISharedSingleInstanceProvider<ILocalizationManager> LocalizationManagerProvider { get; private set; }
	}
}
