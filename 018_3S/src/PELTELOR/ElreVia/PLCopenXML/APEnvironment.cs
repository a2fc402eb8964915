/*
 * Gives the PLCopenXML plug-in one place to reach host services and object factories. Single
 * instances are looked up by the full name of the requested interface, and provider lists are
 * created through the component manager. Factory methods create DUT objects, library manager
 * objects and build properties by fixed GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.LibManObject;

[assembly: PlugInGuid("{B4E2A9C7-5D31-4F86-A0B8-3C6E9F1D2A57}")]

namespace PELTELOR.ElreVia.PLCopenXML
{
	/// <summary>The single instances and object factories this plug-in uses, as the host created them.</summary>
	internal static class APEnvironment
	{
		private static readonly Guid GUID_DUTOBJECTFACTORY = new Guid("{661FEE33-9787-4975-9672-A21A5E4D3FB2}");
		private static readonly Guid GUID_LIBMANOBJECT = new Guid("{ADB5CB65-8E1D-4a00-B70A-375EA27582F3}");

		/// <summary>
		/// Returns null when no instance is registered under the type's full name, or when the
		/// registered instance is not a T.
		/// </summary>
		private static T Get<T>() where T : class => SystemInstances.Get(typeof(T).FullName) as T;
		/// <summary>
		/// Every call asks the component manager for new instances and copies them into a list, so
		/// each read of the provider properties below yields its own set.
		/// </summary>
		private static IEnumerable<T> All<T>() where T : class =>
			ComponentManager.Singleton.CreateInstances<T>().ToList();

		public static IObjectManager ObjectMgr => SystemInstances.ObjectManager;
		public static ILanguageModelManager LanguageModelMgr => Get<ILanguageModelManager>();
		public static ILMServiceProvider LMServiceProvider => Get<ILMServiceProvider>();
		public static IEnumerable<IPLCopenXMLObjectPropertyProvider> ObjectPropertyProviders => All<IPLCopenXMLObjectPropertyProvider>();
		public static IEnumerable<IPLCopenXMLCustomerDataProvider> CustomerDataProviders => All<IPLCopenXMLCustomerDataProvider>();

		/// <summary>
		/// The cast throws when the factory under that GUID creates something that is not an
		/// IDUTObject.
		/// </summary>
		public static IDUTObject CreateDUTObject() => (IDUTObject)ObjectMgr.ObjectFactoryManager.GetFactory(GUID_DUTOBJECTFACTORY).Create();
		public static ILibManObject CreateLibManObject() => ComponentManager.Singleton.CreateInstance<ILibManObject>(GUID_LIBMANOBJECT);
		public static IBuildProperty CreateBuildProperty() => ComponentManager.Singleton.CreateInstance<IBuildProperty>(AbstractPLCopenXMLExportObject.GUID_BUILDPROPERTY);

		/// <summary>Stores a meta object got to modify, with the change committed.</summary>
		public static void SetObject(this IObjectManager objectMgr, IMetaObject metaObject) => objectMgr.SetObject(metaObject, true, null);
	}
}
