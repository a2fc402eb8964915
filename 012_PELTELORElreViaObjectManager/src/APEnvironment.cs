/*
 * Gathers the host services the object manager plug-in needs behind static members. Each is
 * resolved again on every read from the host's system instances or component manager, with nothing
 * held here. The class also resolves types by GUID and creates archive readers and writers, using
 * the binary archive formats when the type GUID is empty. The two classes below provide the
 * relationship checks and the factory lookup that the object manager exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Security;

[assembly: PlugInGuid("{B4E2A9C7-5D13-4F08-A6E1-3C7B9D2F4E80}")]

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// The host services this plug-in uses, taken from the host's system instances and component manager.
	/// </summary>
	internal static class APEnvironment
	{
		/// <summary>
		/// Type GUIDs of the binary archive writer and reader components, used as the defaults
		/// below.
		/// </summary>
		private static readonly Guid GUID_BINARYARCHIVEWRITER = new Guid("{09F6E846-4A4C-42b7-A18A-FC6B591081D8}");
		private static readonly Guid GUID_BINARYARCHIVEREADER = new Guid("{FC219EFA-AD09-425e-9F61-DD7D291245D0}");

		/// <summary>
		/// Cast to the concrete ObjectManager so its internal members are reachable; a registered
		/// instance of another class makes the cast throw.
		/// </summary>
		internal static ObjectManager ObjectMgr => (ObjectManager)SystemInstances.Get(typeof(IObjectManager).FullName);

		internal static IEngine3 Engine => (IEngine3)SystemInstances.Engine;

		internal static ISecurityManager SecurityMgr => (ISecurityManager)SystemInstances.Get(typeof(ISecurityManager).FullName);

		internal static IStructuredViewDeterminator StructuredViewDeterminator => (IStructuredViewDeterminator)SystemInstances.Get(typeof(IStructuredViewDeterminator).FullName);

		internal static Profile Profile => ComponentManager.Singleton.ActiveProfile;

		internal static string ProfileName => ComponentManager.Singleton.ActiveProfileName;

		/// <summary>
		/// Each read calls CreateInstances again.
		/// </summary>
		internal static IEnumerable<IObjectNameConflictChecker> ObjectNameConflictCheckers =>
			ComponentManager.Singleton.CreateInstances<IObjectNameConflictChecker>();

		/// <summary>
		/// The type with that type GUID; throws if no active plug-in has it.
		/// </summary>
		internal static Type GetType(Guid typeGuid)
		{
			// Throws TypeLoadException instead of returning null, so callers need no null check.
			Type type = ComponentManager.Singleton.GetType(typeGuid);
			if (type == null)
				throw new TypeLoadException(string.Format("No type with the GUID {0}.", typeGuid));
			return type;
		}

		internal static Type GetTypeInformation(Guid typeGuid) => GetType(typeGuid);

		internal static Guid BinaryArchiveWriterTypeGuid => GUID_BINARYARCHIVEWRITER;

		/// <summary>
		/// Guid.Empty selects the binary writer; any other GUID is passed on unchanged.
		/// </summary>
		internal static IArchiveWriter CreateArchiveWriter(Guid typeGuid) =>
			ComponentManager.Singleton.CreateInstance<IArchiveWriter>(typeGuid == Guid.Empty ? GUID_BINARYARCHIVEWRITER : typeGuid);

		internal static IArchiveReader CreateArchiveReader(Guid typeGuid) =>
			ComponentManager.Singleton.CreateInstance<IArchiveReader>(typeGuid == Guid.Empty ? GUID_BINARYARCHIVEREADER : typeGuid);

		/// <summary>
		/// The cast requires the binary writer component to implement IArchiveWriter2.
		/// </summary>
		internal static IArchiveWriter2 CreateBinaryArchiveWriter() => (IArchiveWriter2)CreateArchiveWriter(GUID_BINARYARCHIVEWRITER);

		/// <summary>
		/// Same as CreateBinaryArchiveWriter.
		/// </summary>
		internal static IArchiveWriter2 CreateNewBinaryArchiveWriter() => CreateBinaryArchiveWriter();

		internal static IArchiveReader CreateBinaryArchiveReader() => CreateArchiveReader(GUID_BINARYARCHIVEREADER);

		/// <summary>
		/// Same as CreateBinaryArchiveReader.
		/// </summary>
		internal static IArchiveReader CreateNewBinaryArchiveReader() => CreateBinaryArchiveReader();
	}

	/// <summary>
	/// Asks the objects themselves whether they accept their parents and children.
	/// </summary>
	internal class ObjectRelationshipChecker : IObjectRelationshipChecker
	{
		/// <summary>
		/// The project handle, the embedded types and the index are ignored; only the parent object
		/// decides.
		/// </summary>
		public bool AcceptsChildObject(int nProjectHandle, IObject parentObject, Type childObjectType, Type[] embeddedObjectTypes) =>
			parentObject.AcceptsChildObject(childObjectType);

		public bool AcceptsChildObject(int nProjectHandle, IOrderedSubObjects parentObject, Type childObjectType, Type[] embeddedObjectTypes, int nIndex) =>
			parentObject.AcceptsChildObject(childObjectType);

		/// <summary>
		/// The object alone decides whether it accepts the parent.
		/// </summary>
		public bool AcceptsParentObject(int nProjectHandle, IObject obj, IObject parentObject) => obj.AcceptsParentObject(parentObject);

		public int CheckRelationships(IObject obj, IObject parentObject, IObject[] childObjects) => obj.CheckRelationships(parentObject, childObjects);
	}

	/// <summary>
	/// Creates the object factories of the active plug-ins by their type GUID.
	/// </summary>
	internal class ObjectFactoryManager : IObjectFactoryManager
	{
		/// <summary>
		/// Each call asks the component manager for an instance of the given factory type.
		/// </summary>
		public IObjectFactory GetFactory(Guid factoryGuid) => ComponentManager.Singleton.CreateInstance<IObjectFactory>(factoryGuid);
	}
}
