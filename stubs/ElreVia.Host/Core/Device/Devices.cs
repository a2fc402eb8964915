// Stand-in for the IDE host framework: device identifications, device descriptions, the device object's
// interface and the device repository's interface (the repository itself is the DeviceRepository plug-in).
using System;
using System.Collections;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Core.Device
{
    public interface IDeviceIdentification
    {
        int Type { get; }
        string Id { get; }
        string Version { get; }
    }

    public interface IModuleIdentification : IDeviceIdentification
    {
    }

    public interface IDeviceInfo
    {
        string Name { get; }
    }

    public interface IDeviceDescription
    {
        IDeviceIdentification DeviceIdentification { get; }
        IDeviceInfo DeviceInfo { get; }
    }

    /// <summary>A device object of a project, made from a device description.</summary>
    public interface IDeviceObject : IObject
    {
        IDeviceIdentification DeviceIdentification { get; }
        IDeviceInfo DeviceInfo { get; }
    }

    public interface IDeviceObject5 : IDeviceObject
    {
        IDeviceIdentification DeviceIdentificationNoSimulation { get; }
    }

    public interface IDeviceCollection : IEnumerable
    {
    }

    public interface IRepositorySource
    {
        string RepositoryName { get; }
        string LocationUrl { get; }
        /// <summary>True for the repository that the installation brings (the system repository).</summary>
        bool Internal { get; }
    }

    public interface IDeviceRepository
    {
        IRepositorySource[] Sources { get; }
        IDeviceCollection GetAllDevices();
        IDeviceCollection GetAllDevices(IRepositorySource source);
        IDeviceDescription GetDevice(IDeviceIdentification deviceId, out IRepositorySource source);
        void ImportDeviceNoSaveDeviceCache(string stDeviceDescriptionFile, IRepositorySource source);
        void SaveDeviceCache();
    }
}
