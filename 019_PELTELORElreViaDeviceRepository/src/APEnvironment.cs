/*
 * Short paths to host services: the engine and object manager come straight from SystemInstances,
 * and the device repository is looked up by its interface's full name and cast.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.Objects;

[assembly: PlugInGuid("{3D8E5B71-6A2C-4F19-9E47-B1C0D2A3F586}")]

namespace PELTELOR.ElreVia.DeviceRepository
{
	/// <summary>The host services this plug-in uses.</summary>
	internal static class APEnvironment
	{
		internal static IEngine Engine => SystemInstances.Engine;

		internal static IObjectManager ObjectMgr => SystemInstances.ObjectManager;

		internal static IDeviceRepository DeviceRepository => (IDeviceRepository)SystemInstances.Get(typeof(IDeviceRepository).FullName);
	}
}
