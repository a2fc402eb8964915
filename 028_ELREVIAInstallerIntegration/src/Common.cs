using System;
using System.Collections.Generic;
using System.Linq;
using ELREVIA.InstallerIntegration.ProjectInspectionData;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.PackageManagement;
using PELTELOR.ElreVia.Utilities;

namespace ELREVIA.InstallerIntegration
{
	internal static class Common
	{
		/// <summary>The engine plug-in, whose version the profile fixes.</summary>
		internal static readonly Guid s_GUID_ENGINE = new Guid("{6A2C9E14-D83B-4F70-9E5A-1B7C4D3F8E26}");

		internal static VersionConstraint GetVersionConstraint(Profile profile, Guid plugInGuid) => profile?.GetVersionConstraint(plugInGuid);

		/// <summary>Adds the type GUIDs of the objects (all of the project when objectGuids is null) and of their embedded objects.</summary>
		internal static void CollectTypeGuids(int projectHandle, LHashSet<Guid> libGuids, LHashSet<Guid> typeGuids, IEnumerable<Guid> objectGuids)
		{
			foreach (var objectGuid in objectGuids ?? APEnvironment.ObjectMgr.GetAllObjects(projectHandle))
			{
				// The stored type GUIDs name also the types that no loaded plug-in provides.
				var stub = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
				var guids = stub is IMetaObject8 meta ? new[] { meta.ObjectTypeGuid }.Concat(meta.EmbeddedObjectTypeGuids ?? new Guid[0])
					: new[] { stub.ObjectType }.Concat(stub.EmbeddedObjectTypes ?? new Type[0]).Select(t => TypeGuidAttribute.FromType(t)?.Guid ?? Guid.Empty);
				typeGuids.UnionWith(guids.Where(g => g != Guid.Empty));
			}
		}

		/// <summary>The installed packages without the package manager's own ones; none without a package manager.</summary>
		internal static IEnumerable<IPackageInstallationInfo2> AllInstalledPackagesFiltered =>
			(APEnvironment.PackageManagerOrNull?.GetAllInstalledPackages() ?? new IPackageInstallationInfo2[0]).Where(p => !PackageBlackList.All.Contains(p.Id));
	}

	/// <summary>The project's own objects need the types they are of.</summary>
	[TypeGuid("{9B4F2E61-3A7C-4D85-B1E0-6C2D8F4A5B39}")]
	class ProjectObjectTypeGuidProvider : IRequiredTypeGuidProvider
	{
		public IEnumerable<Guid> GetRequiredTypeGuids(int projectHandle)
		{
			var typeGuids = new LHashSet<Guid>();
			if (APEnvironment.ObjectMgr.ExistsProject(projectHandle))
				Common.CollectTypeGuids(projectHandle, new LHashSet<Guid>(), typeGuids, null);
			return typeGuids;
		}
	}
}
