using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
    /// <summary>A licence on a device container: its firm code and product code.</summary>
    internal class DeviceLicenseEntry
    {
        internal DeviceLicenseEntry(uint nFirmCode, uint nProductCode) { FirmCode = nFirmCode; ProductCode = nProductCode; }
        internal uint FirmCode { get; }
        internal uint ProductCode { get; }
    }

    /// <summary>
    /// Talks to the CodeMeter runtime of a connected device: lists its containers and their licences,
    /// exports a container context into a temporary file and applies update files.
    /// </summary>
    internal class RTSCommunicationManager : IDisposable
    {
        private readonly IOnlineDevice5 _device;

        internal RTSCommunicationManager(IOnlineDevice5 device)
        {
            _device = device ?? throw new ArgumentNullException("device");
        }

        internal IList<DongleItem> ReadListOfDongles(out bool bSuccess)
        {
            var containers = _device.ReadLicenseContainers();
            bSuccess = containers != null;
            return containers?.Select(c => new DongleItem(c.Key, c.Value)).ToList();
        }

        internal IList<DeviceLicenseEntry> ReadLicenses(long nHandle, out bool bSuccess)
        {
            var entries = _device.ReadLicenseEntries(nHandle);
            bSuccess = entries != null;
            return entries?.Select(e => new DeviceLicenseEntry(e.Key, e.Value)).ToList();
        }

        /// <summary>Writes the container's context for the firm codes into a temporary file and returns its path;
        /// an empty path (bError set) when the device gives none. The device does not report which firm codes it covered.</summary>
        internal string CreateContextFile(long nHandle, IEnumerable<uint> firmCodes, out bool bError, out IEnumerable<uint> resultingFirmCodes)
        {
            resultingFirmCodes = null;
            string stContext = _device.CreateLicenseContext(nHandle, firmCodes);
            bError = stContext == null;
            if (bError)
                return string.Empty;
            string stFileName = LicenseHelper.GetTemporaryAbsoluteFilename(nHandle + "_" + Guid.NewGuid().ToString("N") + ".WibuCmRaC");
            AuthFile.WriteAllText(stFileName, stContext);
            return stFileName;
        }

        internal void ActivateUpdatedContextFile(string stFileName, long nHandle, out bool bError)
        {
            bError = !_device.ApplyLicenseUpdate(nHandle, AuthFile.ReadAllText(stFileName, System.Text.Encoding.ASCII));
        }

        public void Dispose()
        {
        }
    }
}
