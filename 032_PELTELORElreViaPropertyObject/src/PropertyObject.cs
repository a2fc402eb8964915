/*
 * Gives the property-object code one static access point to platform services. APEnvironment
 * builds a single DependencyBag on first use through Lazy, and the bag's constructor asks the
 * component model to fill its provider properties according to their inject attributes. Members
 * returning a service read the provider's Value, while the Create methods call the provider's
 * Create each time they are used. CreateImplementationObjectFactory picks a factory by type guid,
 * and CreateImplementationObjectFactories returns all factories from its provider.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LanguageModelUtilities;
using PELTELOR.ElreVia.VarDeclObject;
using PELTELOR.ElreVia.ImplementationObject;

using PELTELOR.ElreVia.Refactoring;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.ComponentModel;
using System.Collections;

namespace PELTELOR.ElreVia.PropertyObject
{
	static class APEnvironment
	{
		/// <summary>
		/// Lazy defers building the bag, and with it all injection, until the first member is used;
		/// its default thread-safe mode makes concurrent first calls share one bag.
		/// </summary>
		private static Lazy<DependencyBag> s_bag = new Lazy<DependencyBag>(() => new DependencyBag());

	public static PELTELOR.ElreVia.Core.IMessageServiceWithKeys MessageService
	{
		// Reads the shared provider's Value on every call rather than caching it in this class.
		get { return s_bag.Value.MessageServiceProvider.Value; }
	}

	public static  PELTELOR.ElreVia.VarDeclObject.ITextVarDeclObject CreateVarDeclObject()
	{
		return s_bag.Value.VarDeclObjectProvider.Create();
	}
	/// <summary>
	/// Its provider is injected with Optional=true, as are those behind LocalizationManagerOrNull,
	/// TryCreateGenericInterfaceExtensionProviderImpl and CreateImplementationObjectFactories.
	/// </summary>
	public static PELTELOR.ElreVia.Core.Options.IFeatureSettingsManager FeatureSettingsMgrOrNull
	{
		get { return s_bag.Value.FeatureSettingsMgrProvider.Value; }
	}
	public static PELTELOR.ElreVia.InputAssistant.IStructuredTypesInputAssistantCategory CreateStructuredTypesInputAssistantCategory()
	{
		return s_bag.Value.StructuredTypesInputAssistantCategoryProvider.Create();
	}
	public static PELTELOR.ElreVia.InputAssistant.IInputAssistantService CreateInputAssistantService()
	{
		return s_bag.Value.InputAssistantServiceProvider.Create();
	}
	public static PELTELOR.ElreVia.InputAssistant.IStandardTypesInputAssistantCategory CreateStandardTypesInputAssistantCategory()
	{
		return s_bag.Value.StandardTypesInputAssistantCategoryProvider.Create();
	}
		/// <summary>
		/// The accessors use this to read the parent property's meta object and to look up
		/// factories by guid.
		/// </summary>
		public static PELTELOR.ElreVia.Core.Objects.IObjectManager ObjectMgr
		{
			get { return s_bag.Value.ObjectMgrProvider.Value; }
		}
		public static PELTELOR.ElreVia.Refactoring.IRefactoringService RefactoringService
		{
			get { return s_bag.Value.RefactoringServiceProvider.Value; }
		}
		public static PELTELOR.ElreVia.LanguageModelUtilities.ICrossReferenceService CrossReferenceService
		{
			get { return s_bag.Value.CrossReferenceServiceProvider.Value; }
		}
		public static PELTELOR.ElreVia.Core.Options.IOptionStorage OptionStorage
		{
			get { return s_bag.Value.OptionStorageProvider.Value; }
		}

		/// <summary>
		/// Exposes the OEM customization values read by
		/// PropertyAccessorObject.CompilerDefinesEnabled.
		/// </summary>
		public static PELTELOR.ElreVia.Core.IEngine11 Engine
		{
			get { return s_bag.Value.EngineProvider.Value; }
		}

	public static PELTELOR.ElreVia.Core.IGenericInterfaceExtensionProvider TryCreateGenericInterfaceExtensionProviderImpl()
	{
		return s_bag.Value.GenericInterfaceExtensionProviderImplProvider.Create();
	}
	public static PELTELOR.ElreVia.ProjectCompare.IObjectComparer GenericEmbeddedObjectComparer
	{
		get { return s_bag.Value.GenericEmbeddedObjectComparerProvider.Value; }
	}

	public static PELTELOR.ElreVia.Core.LanguageModel.ILanguageModelManager22 LanguageModelMgr
	{
		get { return s_bag.Value.LanguageModelMgrProvider.Value; }
	}

	/// <summary>
	/// The accessor classes check compiler versions through this manager to choose how declaration
	/// and body text is generated.
	/// </summary>
	public static PELTELOR.ElreVia.Core.LanguageModel.ICompilerVersionManager6 CompilerVersionMgr
	{
		get { return s_bag.Value.CompilerVersionMgrProvider.Value; }
	}

		/// <summary>
		/// The type guid selects which factory the any-instance provider creates.
		/// </summary>
		public static PELTELOR.ElreVia.ImplementationObject.IImplementationObjectFactory CreateImplementationObjectFactory(Guid typeGuid)
		{
			return s_bag.Value.AnyImplementationObjectFactoryProvider.Create(typeGuid);
		}

		/// <summary>
		/// Returns every factory from a multiple-instances provider, unlike the single pick by guid
		/// above.
		/// </summary>
		public static IEnumerable<PELTELOR.ElreVia.ImplementationObject.IImplementationObjectFactory> CreateImplementationObjectFactories()
		{
			return s_bag.Value.ImplementationObjectFactoriesProvider.Create();
		}
	
	public static PELTELOR.ElreVia.ProjectLocalization.ILocalizationManager LocalizationManagerOrNull
	{
		get { return s_bag.Value.LocalizationManagerProvider.Value; }
	}

	/// <summary>
	/// Supplies the scanner, parser and precompile service that the getter body check relies on.
	/// </summary>
	public static PELTELOR.ElreVia.Core.LanguageModel.ILMServiceProvider LMServiceProvider
	{
		get { return s_bag.Value.LMServiceProviderProvider.Value; }
	}
	}

	class DependencyBag : IDependencyInjectable
	{
		/// <summary>
		/// Injection runs inside the constructor and passes this object's runtime type, so the
		/// attributed properties below are filled before any APEnvironment member reads them.
		/// </summary>
		public DependencyBag()
    {
        PELTELOR.ElreVia.Core.ComponentModel.ComponentModel.Singleton.InjectDependencies(this, this.GetType());
    }


  
	/// <summary>
	/// Single-instance providers without Shared expose Create, used by APEnvironment's Create
	/// methods; those with Shared=true expose Value.
	/// </summary>
	[InjectSingleInstance]
	public ISingleInstanceProvider<PELTELOR.ElreVia.VarDeclObject.ITextVarDeclObject> VarDeclObjectProvider { get; private set; }
	[InjectSingleInstance(Shared=true, Optional=true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.Options.IFeatureSettingsManager> FeatureSettingsMgrProvider { get; private set; }
	[InjectSingleInstance]
	public ISingleInstanceProvider<PELTELOR.ElreVia.InputAssistant.IStructuredTypesInputAssistantCategory> StructuredTypesInputAssistantCategoryProvider { get; private set; }
	[InjectSingleInstance]
	public ISingleInstanceProvider<PELTELOR.ElreVia.InputAssistant.IInputAssistantService> InputAssistantServiceProvider { get; private set; }
	[InjectSingleInstance]
	public ISingleInstanceProvider<PELTELOR.ElreVia.InputAssistant.IStandardTypesInputAssistantCategory> StandardTypesInputAssistantCategoryProvider { get; private set; }
	[InjectSingleInstance(Shared = true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.Objects.IObjectManager> ObjectMgrProvider { get; private set; }

	[InjectSingleInstance(Shared = true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Refactoring.IRefactoringService> RefactoringServiceProvider { get; private set; }

	[InjectSingleInstance(Shared = true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.LanguageModelUtilities.ICrossReferenceService> CrossReferenceServiceProvider { get; private set; }

	[InjectSingleInstance(Shared = true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.Options.IOptionStorage> OptionStorageProvider { get; private set; }

	[InjectSingleInstance(Shared = true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.IEngine11> EngineProvider { get; private set; }

		[InjectSingleInstance(Optional = true)]
		public ISingleInstanceProvider<IGenericInterfaceExtensionProvider> GenericInterfaceExtensionProviderImplProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<PELTELOR.ElreVia.ProjectCompare.IObjectComparer> GenericEmbeddedObjectComparerProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.LanguageModel.ILanguageModelManager22> LanguageModelMgrProvider { get; private set; }

		[InjectSingleInstance(Shared=true)]
		public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.LanguageModel.ICompilerVersionManager6> CompilerVersionMgrProvider { get; private set; }


		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.IMessageServiceWithKeys> MessageServiceProvider { get; private set; }

		[InjectAnyInstance]
		public IAnyInstanceProvider<PELTELOR.ElreVia.ImplementationObject.IImplementationObjectFactory> AnyImplementationObjectFactoryProvider { get; private set; }

		[InjectMultipleInstances(Optional = true)]
		public IMultipleInstancesProvider<PELTELOR.ElreVia.ImplementationObject.IImplementationObjectFactory> ImplementationObjectFactoriesProvider { get; private set; }
	
	[InjectSingleInstance(Shared = true, Optional = true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.ProjectLocalization.ILocalizationManager> LocalizationManagerProvider { get; private set; }

	[InjectSingleInstance(Shared = true)]
	public ISharedSingleInstanceProvider<PELTELOR.ElreVia.Core.LanguageModel.ILMServiceProvider> LMServiceProviderProvider { get; private set; }

		/// <summary>
		/// Nothing is needed after injection; each dependency is fetched from its provider when an
		/// APEnvironment member is used.
		/// </summary>
		public void InjectionComplete()
		{
		}
	}
}
