/*
 * Wraps a DongleItem and an online device behind the license container interface. Each operation
 * opens its own RTSCommunicationManager on the device for the length of the call and disposes it
 * afterwards. Operations that talk to the license server also use a CmCommunicationManager built
 * from the given URL. CreateLicenseBackup, RestoreLicense and TryReloadLicenseFileFromServer share
 * one backup layout: a folder per ticket id, with one file per normalised device serial.
 * RestoreLicense installs that backup when it exists; otherwise it fetches the license from the
 * server again, which also writes a fresh backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.CodeMeter;
using PELTELOR.ElreVia.LicenseManagement;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
    public class DeviceLicenseContainer : ILicenseContainer2
    {
		private readonly DongleItem _item;
		private readonly IOnlineDevice5 _onlineDevice;
		/// <summary>
		/// Both URL fields stay empty until TryReloadLicenseFileFromServer derives them from
		/// LicenseHelper.DefaultLicenseServer.
		/// </summary>
		private string _stUrl = string.Empty;
		private string _stUrlInfo = string.Empty;

		public DeviceLicenseContainer(DongleItem item, IOnlineDevice5 onlineDevice)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			if (onlineDevice == null)
				throw new ArgumentNullException("onlineDevice");

			_item = item;
			_onlineDevice = onlineDevice;
		}

		#region ILicenseContainer2

		public bool CanBlink
		{
			get
			{
				return false;
			}
		}

		public bool CanUpdateLicenses
		{
			get
			{
				return true;
			}
		}

		public string DisplayName
		{
			get
			{
				return _item.InfoText;
			}
		}

		public long Handle
		{
			get
			{
				return _item.Handle;
			}
		}

		public string SerialNumber
		{
			get
			{
				return _item.SerialNumber;
			}
		}

		public bool CanReturnLicense
		{
			get
			{
				bool e;
				// The error flag is discarded. IsHardDongle also returns true when parsing the
				// info text throws, so an unparseable item counts as returnable.
				return _item.IsHardDongle(out e);
			}
		}

        public bool CanRestoreLicense
        {
            get
            {
                return true;
            }
        }
        public bool CanBorrowLicense
        {
            get
            {
                return false;
            }
        }
        public bool Activate(
			string stUrl,
			string stTicketId,
			IEnumerable<uint> firmCodes,
			IEnumerable<int> licenseIds)
		{
			// The RTS manager stays open while the performer runs and is disposed afterwards. This
			// container is passed to the performer as the target, so the performer can call back
			// into it.
			using(RTSCommunicationManager rts = new RTSCommunicationManager(_onlineDevice))
			{
				CmCommunicationManager cm = new CmCommunicationManager(stUrl);
				AutomaticRuntimeLicenseActivationPerformer.ActivateRegularTicket(
					new TicketActivationDetails
						{
							ContainerHandle = _item.Handle,
							ContainerSerial = _item.SerialNumber,
							TicketId = stTicketId,
							LicenseIds = licenseIds,
							FirmCodes = firmCodes
						},
					rts,
					cm,
					_onlineDevice,
					this);
			}

			// The method reports no false result: it returns true whenever the performer returns.
			return true;
		}

		public void Blink()
		{
			throw new NotSupportedException();
		}

		public void CreateContextFile(IEnumerable<uint> firmCodes, string stFileName)
		{
			using (RTSCommunicationManager rtsCom = new RTSCommunicationManager(_onlineDevice))
			{
				string stPath = string.Empty;
                bool bErr;
                IEnumerable<uint> ProtectedFirmCodes;
                try
				{
					// The context file is first written to a path chosen by the RTS manager and
					// then copied over stFileName.
					stPath = rtsCom.CreateContextFile(Handle, new HashSet<uint>(firmCodes), out bErr, out ProtectedFirmCodes);

					AuthFile.Copy(stPath, stFileName, true);
				}
				finally
				{
					// stPath stays empty if CreateContextFile throws, so the Exists check guards
					// the delete; the temporary file is removed even when the copy fails.
					if (AuthFile.Exists(stPath))
						AuthFile.Delete(stPath);
				}
			}
		}

		public bool InstallUpdateFile(
			string stFilename)
		{
			using (RTSCommunicationManager rtsCom = new RTSCommunicationManager(_onlineDevice))
			{
                bool bErr;
                rtsCom.ActivateUpdatedContextFile(stFilename, Handle, out bErr);
                
                // Success is just the inverse of the error flag reported by
                // ActivateUpdatedContextFile.
                return !bErr;
            }        
        }

		public bool ReturnLicense(string stTicketId, uint nFirmCode, string stUrl, IEnumerable<int> licenseIds)
		{
			string stLicenseFile = string.Empty;
			CmCommunicationManager cmCom = new CmCommunicationManager(stUrl);
			bool bError;
			using (RTSCommunicationManager rtsCom = new RTSCommunicationManager(_onlineDevice))
			{
				// The order of steps is fixed. First, read the container context for the single
				// firm code and send it to the server with the license ids. Next, install the
				// update file the server returns. Last, read the context again and send it back as
				// confirmation.
				IEnumerable<uint> ProtectedFirmCodes;

                // load first licnese file from container
                stLicenseFile = rtsCom.CreateContextFile(_item.Handle, new[] { nFirmCode }, out bError, out ProtectedFirmCodes);
				// No context file means nothing is sent to the server and the method returns
				// false.
				if (AuthFile.Exists(stLicenseFile))
				{					
					string stLicenseContent = AuthFile.ReadAllText(stLicenseFile, System.Text.Encoding.ASCII);
					// return license
					string stUpdateFile;
					cmCom.ReturnLicense(stTicketId, nFirmCode, licenseIds.ToList(), stLicenseContent, out stUpdateFile);					
					// Load update file
					rtsCom.ActivateUpdatedContextFile(stUpdateFile, _item.Handle, out bError);					
					// Get returned license from container
					stLicenseFile = rtsCom.CreateContextFile(_item.Handle, new[] { nFirmCode }, out bError, out ProtectedFirmCodes);
					// Confirmation is skipped when the second context file is missing, but the
					// method still returns true.
					if (AuthFile.Exists(stLicenseFile))
					{						
						stLicenseContent = AuthFile.ReadAllText(stLicenseFile, System.Text.Encoding.ASCII);
						cmCom.Confirm(stTicketId, nFirmCode, licenseIds.ToList(), stLicenseContent);
						
					}

					return true;
				}
			}

			return false;
			
		}

		// Removes all symbols that are not allowed for file names from name to be normalised
        private string NormaliseString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            // The characters \ / : * ? " < > | are stripped, so "AB:12/3" becomes "AB123"; null or
            // empty input yields an empty string.
            Regex rx = new Regex(@"[\\/:*?""<>|]");
            return rx.Replace(s, "");
        }

        // Create a backup copy of the download license from the CodeMeter Webserver
        public void CreateLicenseBackup(string licensePath, string ticketId, IOnlineDevice device)
        {
            // If the downloaded license file is missing, the method returns without creating a
            // backup.
            if (!AuthFile.Exists(licensePath))
                return;

            // get Serial Number of the device we are proccessing
            string serial = ((device as IOnlineDevice21)?.TargetDescription as ITargetDescription4)?.SerialNumber;

            // Normalise Serial Number: remove all sumbols that are not allowed in file names
            string escapedSerial = NormaliseString(serial);
            // Check if the escaped string is safe to use as a file name
            if (String.IsNullOrEmpty(escapedSerial))
            {
                // use a timestamp instead
                escapedSerial = "no-sn_" + DateTime.Now.ToString("yyyyMMdd -HHmmss");
            }

            // Create filepath for license backup
            string licenseBackupPath = GetBackupFolderPath(ticketId);
            // The file name must match what RestoreLicense builds from the same serial, because
            // RestoreLicense looks the backup up by that exact name. An existing backup for the
            // same serial is overwritten.
            string licenseBackupFile = Path.Combine(licenseBackupPath, escapedSerial + ".WibuCmRau");

            // Builds the backup folder path from GetBackupFolderPath and creates the folder on
            // first use.
            if (!Directory.Exists(licenseBackupPath))
                Directory.CreateDirectory(licenseBackupPath);

            // Create Copy of the license file
            AuthFile.Copy(licensePath, licenseBackupFile, true);

        }

        public void RestoreLicense(string deviceSerial, string ticketId)
        {
            // The path comes from the same normalisation and extension that CreateLicenseBackup
            // uses, so a device serial maps back to its backup file.
            string licenseBackupPath = GetBackupFolderPath(ticketId);
            string escapedSerial = NormaliseString(deviceSerial);
            string licenseBackupFile = Path.Combine(licenseBackupPath, escapedSerial + ".WibuCmRau");
            if (AuthFile.Exists(licenseBackupFile))
            {
                // restore the license on the device
                try
                {
                    // Any exception during installation is swallowed, and the server is not tried
                    // as a fallback.
                    InstallUpdateFile(licenseBackupFile);
                }
                catch { }
            }
            else
            {
                // Runs only when no local backup exists; the method reports errors through message
                // boxes and never throws to the caller.
                TryReloadLicenseFileFromServer(ticketId, deviceSerial);
            }
        }

        private void TryReloadLicenseFileFromServer(string ticketId, string deviceSerial)
        {
            try
            {
                // Two gateway URLs are used. The info URL serves the ticket lookup and _stUrl
                // serves the context update. Initialize is called with each URL just before the
                // call that needs it.
                _stUrl = LicenseHelper.DefaultLicenseServer + "/gateways_173/";
                _stUrlInfo = LicenseHelper.DefaultLicenseServer + "/gateways/";

                // get the CmBoxSerial from the ticket
                CodeMeterWebCommunicationManager.Initialize(_stUrlInfo, LicenseHelper.GetTemporaryAbsoluteFilename);

                var ticketInformation = CodeMeterWebCommunicationManager.GetTicketInformation(ticketId);
                // First() throws when the ticket has no licenses or activations; the outer catch
                // turns that into the reload error message.
                string CmBoxSerial = ticketInformation.TicketLicenses.First().Activations.First().CmBoxSerial;

                string fName = NormaliseString(deviceSerial);
                string activationFilePath = LicenseHelper.GetTemporaryAbsoluteFilename(fName + ".WibuCmRau");

                // An empty box serial ends the method silently, before _stUrl is used.
                if (String.IsNullOrEmpty(CmBoxSerial))
                {
                    // most likely we are not using a CM container
                    return;
                }

                CodeMeterWebCommunicationManager.Initialize(_stUrl, LicenseHelper.GetTemporaryAbsoluteFilename);
                string refreshedLicense;
                CodeMeterWebCommunicationManager.GetContextUpdateFileAgain(ticketId, CmBoxSerial, _stUrl, out refreshedLicense);

                // An empty response shows the reload error and returns without writing anything.
                if (String.IsNullOrEmpty(refreshedLicense))
                {
                    APEnvironment.MessageService.Information(Strings.ReloadLicenseFromServerError, "ReloadLicenseFromServerError");
                    return;
                }
                try
                {
                    // The refreshed license is written to the temporary folder and then backed up,
                    // so a later RestoreLicense for this device finds the local copy.
                    AuthFile.WriteAllText(activationFilePath, refreshedLicense);
                    CreateLicenseBackup(activationFilePath, ticketId, _onlineDevice);
                    if (AuthFile.Exists(activationFilePath))
                    {
                        // try to re-install the license on the device
                        try
                        {
                            InstallUpdateFile(activationFilePath);
                        }
                        catch { }
                    }
                }
                catch
                {
                    // Failures while writing or backing up show the restore error. Installation
                    // failures inside are swallowed and show no message.
                    APEnvironment.MessageService.Information(Strings.RestoreLicenseError, "RestoreLicenseError");
                    return;
                }
            }
            catch
            {
                APEnvironment.MessageService.Information(Strings.ReloadLicenseFromServerError, "ReloadLicenseFromServerError");
            }


        }

        /// <summary>
        /// Running from a sandbox gives RootFolder\Licenses\ticketId; an installed application
        /// gives CommonApplicationData\ProductPathComponent\Licenses\ticketId.
        /// </summary>
        internal string GetBackupFolderPath(string ticketId)
        {
            if (IsSandbox())
            {
                string appRootFolder = ComponentManager.Singleton.RootFolder;
                return Path.Combine(appRootFolder, "Licenses", ticketId);
            }
            else
            {
                var specialFolder = Environment.SpecialFolder.CommonApplicationData;
                string commonAppData = Environment.GetFolderPath(specialFolder);
                return Path.Combine(commonAppData, APEnvironment.Engine.OEMCustomization.ProductPathComponent, "Licenses", ticketId);
            }
        }

        /// <summary>
        /// The patterns are case-sensitive and not anchored, so they match anywhere in RootFolder.
        /// For example, "C:\Program Files\App" gives false, while "D:\Tools\App" gives true.
        /// </summary>
        private bool IsSandbox()
        {
            // is application started in Progran Files directory?
            // This will identify if we are running installed
            Regex rx_PF86 = new Regex(@"[a-zA-Z][:][\\](Program Files \(x86\))");
            if (rx_PF86.IsMatch(ComponentManager.Singleton.RootFolder))
                return false;

            // is application started in Progran Files directory?
            // This will identify if we are running installed
            Regex rx_PF = new Regex(@"[a-zA-Z][:][\\](Program Files)");
            return !(rx_PF.IsMatch(ComponentManager.Singleton.RootFolder));
        }


        /// <summary>
        /// Override
        /// </summary>
        /// <returns>ToString from _item.ToString()</returns>
        public override string ToString()
		{
			return _item.ToString();
		}

        public bool ActivateMixedTicket(IEnumerable<ILicenseActivationContext> activationContexts, IEnumerable<int> uncheckedLicenseIds)
        {
            // Each context is changed in place: its LicenseIds is replaced with the filtered list.
            // For example, ids {1,2,3} with unchecked {2} become {1,3} and are activated. If all
            // ids are unchecked, the context is skipped. The method returns true in every case.
            foreach (var input in activationContexts)
            {
                // The filter is lazy, and each Contains call re-enumerates it. It still reads the
                // original input.LicenseIds, because the reassignment happens only after the loop.
                var uncheckedLicenseIdsThisCtx = input.LicenseIds.Where(i =>
                    uncheckedLicenseIds.Any(x => x == i));
                var toActivate = new LList<int>(input.LicenseIds);
                // Walks backwards so that RemoveAt does not shift indices that are still to be
                // visited.
                for (int i = toActivate.Count; i-- > 0;)
                {
                    if (uncheckedLicenseIdsThisCtx.Contains(toActivate[i]))
                        toActivate.RemoveAt(i);
                }

                input.LicenseIds = toActivate;

                if (input.LicenseIds != null && input.LicenseIds.Any()) //we must have at least on license checked
                {
                    var firmCodes = new HashSet<uint>();
                    firmCodes.Add(input.FirmCode);
                    // Each activation uses only the context's own firm code.
                    this.Activate(input.Url, input.TicketId, firmCodes, input.LicenseIds);
                }
            }

            return true;
        }

        public IEnumerable<uint> FirmCodes
		{
			get
			{
                // An OEM handler takes precedence when it returns at least one code. If the
                // handler has another delegate type, the cast yields null, the codes end up empty,
                // and the serial-number rules apply.
                if (APEnvironment.Engine.OEMCustomization.HasValue("LicenseManager", "FirmCodesOnRTSContainer"))
                {
                    var getFirmCodeHandler = APEnvironment.Engine.OEMCustomization.GetValue("LicenseManager", "FirmCodesOnRTSContainer") as Func<object, string, IEnumerable<uint>>;
                    var codes = getFirmCodeHandler?.Invoke(_onlineDevice, this.SerialNumber) ?? Enumerable.Empty<uint>();

                    if (codes != null && codes.Any())
                        return codes;
                }

                // If the OEM customization provides no firm codes, determine them from the serial number.
                if (this.SerialNumber.StartsWith("130-") || this.SerialNumber.StartsWith("3-"))
                {
                    bool bError;
                    // The literal 101597 equals LicenseHelper.FIRMCODE_3S_FEATURE_LICENSES. For
                    // example, a soft container with serial "3-1234" gets FIRMCODE_3S_UFC and
                    // FIRMCODE_3S_SOFTLICENSE.
                    if (_item.IsHardDongle(out bError))
                        return new uint[] { LicenseHelper.FIRMCODE_3S_UFC, 101597 };

                    return new uint[] { LicenseHelper.FIRMCODE_3S_UFC, LicenseHelper.FIRMCODE_3S_SOFTLICENSE };
                }

                // Serials with any other prefix get the feature-license and soft-license firm
                // codes.
                return new uint[] { LicenseHelper.FIRMCODE_3S_FEATURE_LICENSES, LicenseHelper.FIRMCODE_3S_SOFTLICENSE };
            }
		}

		#endregion
	}
}
