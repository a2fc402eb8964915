// Stand-in for the IDE host framework: a connected controller (online device), its target description,
// its security settings and the CodeMeter runtime on it (licence containers). Only the members the parts call.
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core.Online
{
    public interface IOnlineDevice
    {
    }

    public interface IOnlineDevice5 : IOnlineDevice
    {
        /// <summary>The licence containers on the device: handle and info text ("SN=..., chip=..., rev=...").</summary>
        IList<KeyValuePair<long, string>> ReadLicenseContainers();
        /// <summary>The licences of a container: firm code and product code.</summary>
        IList<KeyValuePair<uint, uint>> ReadLicenseEntries(long lHandle);
        /// <summary>The container's context (a .WibuCmRaC request) for the firm codes, or null.</summary>
        string CreateLicenseContext(long lHandle, IEnumerable<uint> firmCodes);
        /// <summary>Applies an update (.WibuCmRaU) to the container; false when the device refuses it.</summary>
        bool ApplyLicenseUpdate(long lHandle, string stUpdate);
    }

    public interface IOnlineDevice17 : IOnlineDevice5
    {
        Version RuntimeSystemVersion { get; }
    }

    public interface ITargetDescription
    {
    }

    public interface ITargetDescription4 : ITargetDescription
    {
        string SerialNumber { get; }
    }

    public interface IOnlineDevice21 : IOnlineDevice17
    {
        ITargetDescription TargetDescription { get; }
    }

    /// <summary>One security setting of the runtime: a key, its value and the values it allows (empty: any).</summary>
    public interface ISecuritySetting
    {
        string Key { get; }
        string Value { get; set; }
        IList<string> AllowedValues { get; }
    }

    public interface IOnlineDeviceSecurity : IOnlineDevice
    {
        IList<ISecuritySetting> ReadSecuritySettings();
        void SendSecuritySettings(IList<ISecuritySetting> settings, bool bStore);
    }

    public interface IRuntimePasswordPolicy
    {
        void UpdateSecuritySettings(IList<ISecuritySetting> settings);
    }

    public interface IRuntimePasswordPolicyService
    {
        void Initialize(IOnlineDeviceSecurity onlDevSec);
        IRuntimePasswordPolicy ReadPasswordPolicySettings();
        bool WritePasswordPolicySettings(IRuntimePasswordPolicy pwpolsettings);
    }
}
