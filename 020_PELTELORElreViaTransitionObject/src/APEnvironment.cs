/*
 * Gives the transition-object code static access to platform services and factories. Every member
 * reads through s_bag, a Lazy that builds one DependencyBag on first use, and that bag's
 * constructor has the component model inject the providers. Properties return a provider's Value,
 * while the three methods call the provider's Create on each call.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Refactoring;
using PELTELOR.ElreVia.ProjectCompare;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.ProjectLocalization;

namespace PELTELOR.ElreVia.TransitionObject
{
	internal static class APEnvironment
	{
		public static IOptionStorage OptionStorage => APEnvironment.s_bag.Value.OptionStorageProvider.Value;

		public static ILanguageModelManager22 LanguageModelMgr => APEnvironment.s_bag.Value.LanguageModelMgrProvider.Value;

		public static IObjectManager ObjectMgr => APEnvironment.s_bag.Value.ObjectMgrProvider.Value;

		public static IEngine11 Engine => APEnvironment.s_bag.Value.EngineProvider.Value;

		public static ICompilerVersionManager6 CompilerVersionMgr => APEnvironment.s_bag.Value.CompilerVersionMgrProvider.Value;

		public static IRefactoringService RefactoringService => APEnvironment.s_bag.Value.RefactoringServiceProvider.Value;

		/// <summary>
		/// Calls Create on the optional single-instance provider each time, so every call asks that
		/// provider for an instance.
		/// </summary>
		public static IGenericInterfaceExtensionProvider TryCreateGenericInterfaceExtensionProviderImpl()
		{
			return APEnvironment.s_bag.Value.GenericInterfaceExtensionProviderImplProvider.Create();
		}

		/// <summary>
		/// The type guid goes straight to the any-instance provider's Create, with no check or
		/// caching here.
		/// </summary>
		public static IImplementationObjectFactory CreateImplementationObjectFactory(Guid typeGuid)
		{
			return APEnvironment.s_bag.Value.AnyImplementationObjectFactoryProvider.Create(typeGuid);
		}

		public static IObjectComparer GenericEmbeddedObjectComparer => APEnvironment.s_bag.Value.GenericEmbeddedObjectComparerProvider.Value;

		public static IGenericEmbeddedObject3WayMerger GenericEmbeddedObject3WayMerger => APEnvironment.s_bag.Value.GenericEmbeddedObject3WayMergerProvider.Value;

		public static IEnumerable<IImplementationObjectFactory> CreateImplementationObjectFactories()
		{
			return APEnvironment.s_bag.Value.ImplementationObjectFactoriesProvider.Create();
		}

		/// <summary>
		/// Its provider is injected with Optional=true, so callers should be ready for a null
		/// result, as the name states.
		/// </summary>
		public static ILocalizationManager LocalizationManagerOrNull => APEnvironment.s_bag.Value.LocalizationManagerProvider.Value;

		/// <summary>
		/// Lazy&lt;T&gt; in its default mode is thread-safe. The first access from any member
		/// builds the bag once, and all later reads share it.
		/// </summary>
		private static Lazy<DependencyBag> s_bag = new Lazy<DependencyBag>(() => new DependencyBag());
	}
}
