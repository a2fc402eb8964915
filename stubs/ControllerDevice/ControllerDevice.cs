// Stand-in for a connected controller (online device): its runtime version and serial number, the runtime's
// security settings (kept in memory: read returns copies, send stores the values) and its CodeMeter runtime.
// The CodeMeter runtime has no dongle; it may have its soft container, which holds no licence, gives its
// context and refuses every update (activation). No licence is made here.
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Online;

namespace ControllerDevice
{
    public class ControllerDevice : IOnlineDevice21, IOnlineDeviceSecurity
    {
        class SecuritySetting : ISecuritySetting
        {
            public SecuritySetting(string stKey, string stValue, params string[] allowed) { Key = stKey; Value = stValue; AllowedValues = allowed; }
            public string Key { get; }
            public string Value { get; set; }
            public IList<string> AllowedValues { get; }
        }

        class DeviceTargetDescription : ITargetDescription4
        {
            public string SerialNumber { get; set; }
        }

        const long SOFT_CONTAINER_HANDLE = 1;
        readonly List<SecuritySetting> _settings;
        readonly bool _bSoftContainer;

        /// <param name="bSoftContainer">Whether the runtime has its soft container.</param>
        public ControllerDevice(Version runtimeVersion, string stSerialNumber, bool bSoftContainer)
        {
            RuntimeSystemVersion = runtimeVersion;
            TargetDescription = new DeviceTargetDescription { SerialNumber = stSerialNumber };
            _bSoftContainer = bSoftContainer;
            _settings = new List<SecuritySetting>
            {
                new SecuritySetting("PasswordPolicy.Active", "false", "true", "false"),
                new SecuritySetting("PasswordPolicy.Length", "8"),
                new SecuritySetting("PasswordPolicy.UniqueCharacters", "0"),
                new SecuritySetting("PasswordPolicy.RequiresLowercase", "false", "true", "false"),
                new SecuritySetting("PasswordPolicy.RequiresUppercase", "false", "true", "false"),
                new SecuritySetting("PasswordPolicy.RequiresDigits", "false", "true", "false"),
                new SecuritySetting("PasswordPolicy.RequiresSpecial", "false", "true", "false"),
                new SecuritySetting("PasswordPolicy.NoUsername", "false", "true", "false"),
                new SecuritySetting("LoginLock.Active", "false", "true", "false"),
                new SecuritySetting("LoginLock.Scope", "User", "User", "Device"),
                new SecuritySetting("LoginLock.MaxRetries", "3"),
                new SecuritySetting("LoginLock.TimeoutSec", "60"),
            };
        }

        public Version RuntimeSystemVersion { get; }
        public ITargetDescription TargetDescription { get; }

        public IList<ISecuritySetting> ReadSecuritySettings() =>
            _settings.Select(s => (ISecuritySetting)new SecuritySetting(s.Key, s.Value, s.AllowedValues.ToArray())).ToList();

        public void SendSecuritySettings(IList<ISecuritySetting> settings, bool bStore)
        {
            foreach (var s in settings)
            {
                var own = _settings.FirstOrDefault(o => o.Key == s.Key) ?? throw new ArgumentException($"Unknown security setting '{s.Key}'.");
                if (own.AllowedValues.Count != 0 && !own.AllowedValues.Contains(s.Value))
                    throw new ArgumentException($"The value '{s.Value}' is not allowed for '{s.Key}'.");
                own.Value = s.Value;
            }
        }

        public IList<KeyValuePair<long, string>> ReadLicenseContainers() =>
            _bSoftContainer ? new[] { new KeyValuePair<long, string>(SOFT_CONTAINER_HANDLE, $"SN=130-{((ITargetDescription4)TargetDescription).SerialNumber}, CmActLicense") } : new KeyValuePair<long, string>[0];

        public IList<KeyValuePair<uint, uint>> ReadLicenseEntries(long lHandle) =>
            _bSoftContainer && lHandle == SOFT_CONTAINER_HANDLE ? new KeyValuePair<uint, uint>[0] : null;

        public string CreateLicenseContext(long lHandle, IEnumerable<uint> firmCodes) =>
            _bSoftContainer && lHandle == SOFT_CONTAINER_HANDLE ? $"CmContainerContext SN=130-{((ITargetDescription4)TargetDescription).SerialNumber} FirmCodes={string.Join(",", firmCodes)}" : null;

        public bool ApplyLicenseUpdate(long lHandle, string stUpdate) => false;
    }
}
