// Stand-in for the IDE host framework: the device manager's interface (device updates, the PLC device of an object).
using System;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Core.Device
{
    public class DeviceCancelEventArgs : EventArgs
    {
        public DeviceCancelEventArgs(int nProjectHandle, Guid objectGuid) { ProjectHandle = nProjectHandle; ObjectGuid = objectGuid; }
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
        public bool Cancel { get; set; }
    }

    public interface IDeviceManager
    {
        event EventHandler<DeviceCancelEventArgs> DeviceUpdating;
        /// <summary>The topmost device object above (or at) that object; null when there is none.</summary>
        IMetaObjectStub GetPlcDevice(int nProjectHandle, Guid objectGuid);
    }
}
