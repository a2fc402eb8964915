/*
 * Reads and writes the device's runtime password policy through an IOnlineDeviceSecurity
 * connection. Reading gates on the runtime version when the connection exposes one, then builds a
 * RuntimePasswordPolicy from the device's security settings. Writing reads the current settings
 * list, lets the policy patch it, and sends it back. With the parameterless constructor,
 * Initialize must run before either call does useful work.
 */
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor.PasswordPolicy
{
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.Online;

    [TypeGuid("{F1361FDC-4460-4A44-BED6-72B3A9CDCB58}")]
    public class RuntimePasswordPolicyService : IRuntimePasswordPolicyService
    {
        private IOnlineDeviceSecurity _onlDevSec = null;
        
        /// <summary>
        /// Runtimes older than this get no policy at all from ReadPasswordPolicySettings.
        /// </summary>
        private readonly Version MINIMUM_VERSION = new Version("3.5.16.0");

        public RuntimePasswordPolicyService()
        {
        }
        internal RuntimePasswordPolicyService(IOnlineDeviceSecurity onlDevSec)
        {
            this.Initialize(onlDevSec);
        }
        

        public void Initialize(IOnlineDeviceSecurity onlDevSec)
        {
            this._onlDevSec = onlDevSec ?? throw new ArgumentNullException("onlDevSec");
        }

        #region Implementation: IRuntimePasswordPolicyService

        public IRuntimePasswordPolicy ReadPasswordPolicySettings()
        {
            bool pwPolicyActive = false;

            // Connections that do not expose a runtime version skip the gate and read with the
            // policy flag left false.
            if (this._onlDevSec is IOnlineDevice17 onlDev)
            {
                Version runtimeVersion = onlDev.RuntimeSystemVersion;
                if (runtimeVersion == null || runtimeVersion < MINIMUM_VERSION)
                    return null;

                pwPolicyActive = (runtimeVersion >= new Version(3, 5, 19, 0));
            }

            RuntimePasswordPolicy pwSettings = new RuntimePasswordPolicy();
            try
            {
                pwSettings.PasswordPolicyActive = pwPolicyActive;
                pwSettings.InitializeFromSecuritySettings(this._onlDevSec?.ReadSecuritySettings());
                
            }
            catch 
            {
                // Any failure while reading or parsing the settings is reported as null, the same
                // as an unsupported runtime.
                return null;
            }

            return pwSettings;
        }

        /// <summary>
        /// Returns false without contacting the device when uninitialised or given no policy.
        /// Exceptions from reading or sending are not caught here.
        /// </summary>
        public bool WritePasswordPolicySettings(IRuntimePasswordPolicy pwpolsettings)
        {
            if (this._onlDevSec != null && pwpolsettings != null)
            {
                IList<ISecuritySetting> settings = this._onlDevSec.ReadSecuritySettings();
                pwpolsettings.UpdateSecuritySettings(settings);
                this._onlDevSec.SendSecuritySettings(settings, true);
                return true;
            }

            return false;
        }

        #endregion
    }
}
