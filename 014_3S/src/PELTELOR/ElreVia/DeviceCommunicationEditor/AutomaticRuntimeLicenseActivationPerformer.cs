/*
 * Activates the licenses of a ticket on a container of a runtime device by passing context files
 * between the device and a license server. ActivateLicense checks its arguments and lists the
 * device's containers with GetDongleInformation. It then reads the ticket from the server, picks
 * the licenses to activate and hands a TicketActivationDetails to ActivateRegularTicket. That
 * method has the device write a context file, sends its text to the server, applies each returned
 * update file to the container and, for some container serials, confirms the update. Temporary
 * files are deleted in a finally block, and CmCommunicationManager builds every server endpoint
 * from one base URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.CodeMeter;
using PELTELOR.ElreVia.LicenseManagement;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
    /// <summary>
    /// Activates the licenses of a ticket on the first license container of a runtime device.
    /// </summary>
    [TypeGuid("{7F313A53-17A3-4F7F-A62A-E1F756523F38}")]
    class AutomaticRuntimeLicenseActivationPerformer : ILicenseActivationPerformer
    {
        /// <summary>
        /// Runs one whole activation. A null or empty URL falls back to
        /// LicenseHelper.DefaultLicenseServer. The order matters: the container and its firm codes
        /// are read before the ticket, and the device is only touched once at least one license id
        /// has been chosen.
        /// </summary>
        public void ActivateLicense(IOnlineDevice5 onlineDevice, string stTicket, string stUrl, params string[] licenseNames)
        { 
            if (onlineDevice == null)
                throw new ArgumentException("onlineDevice");
            if (string.IsNullOrEmpty(stTicket))
                throw new ArgumentException("stTicket");
            if (string.IsNullOrEmpty(stUrl))
                stUrl = LicenseHelper.DefaultLicenseServer;
            
            // rtsCm talks to the device and cm to the license server at stUrl; both are passed
            // down unchanged to ActivateRegularTicket.
            var rtsCm = new RTSCommunicationManager(onlineDevice);
            var cm = new CmCommunicationManager(stUrl);

            //read local Runtime container
            var context = new ScriptingLicensingContext(onlineDevice);
            IDictionary<ILicenseContainer, HashSet<uint>> dongleToFirmCodes;
            // Only the first listed container is used. UFC containers are already left out of the
            // list, so a device holding only UFC containers ends in the exception below.
            ILicenseContainer container = GetDongleInformation(rtsCm, context, out dongleToFirmCodes).FirstOrDefault();
            if (container == null)
                throw new InvalidOperationException("No dongle found.");

            // apply some additional license names
            var licenseIds = new LDictionary<string, int>();
            // Only ticket licenses with CanBeActivated are kept. Where is deferred, so both Any
            // and the loop below enumerate the query again.
            var licenses = cm.GetTicketInformation(stTicket).TicketLicenses.Where(p => p.CanBeActivated);
            if (licenses.Any() == false)
                throw new InvalidOperationException("No open license found.");
            foreach (var licenseItem in licenses)
            {
                // With no names given, every open license is taken; otherwise a license is taken
                // only if its name matches an entry of licenseNames, ignoring case. Example: names
                // ["basic"] and licenses Basic (id 7) and Pro (id 9) give {Basic: 7}. Keying by
                // name means that two licenses with the same name keep only the later id.
                if (licenseNames == null || licenseNames.Any() == false) //save all license ids
                {
                    licenseIds[licenseItem.Name] = licenseItem.TicketLicenseId;
                    continue;
                }
                
                if (licenseNames.Any(s => s.Equals(licenseItem.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    licenseIds[licenseItem.Name] = licenseItem.TicketLicenseId;
                }
            }
            if (licenseIds.Any() == false)
                throw new InvalidOperationException("No license found for activation.");

            // The set changed here is the same HashSet later passed as FirmCodes, so firm code
            // 6000437 is not part of the context requested from the device.
            ActivateLicense_RemoveUfc(dongleToFirmCodes, container);
            // Indexing dongleToFirmCodes by container is possible because GetDongleInformation
            // gives every container it returns an entry, empty if need be.
            ActivateRegularTicket(new TicketActivationDetails {
                ContainerHandle = container.Handle,
                ContainerSerial = container.SerialNumber,
                TicketId = stTicket,
                LicenseIds = licenseIds.Values,
                FirmCodes = dongleToFirmCodes[container],
            }, rtsCm, cm);
        }

        /// <summary>
        /// Removes firm code 6000437, which GetDongleInformation names as the unique firm code,
        /// from the container's set in place. A null map, a container without an entry or a set
        /// without that code leaves everything unchanged.
        /// </summary>
        internal static void ActivateLicense_RemoveUfc(IDictionary<ILicenseContainer, HashSet<uint>> dongleToFirmCodes, 
            ILicenseContainer containerItem)
        {
            if (dongleToFirmCodes == null || !dongleToFirmCodes.ContainsKey(containerItem))
                return;
            if (!dongleToFirmCodes[containerItem].Contains(6000437))
                return;

            dongleToFirmCodes[containerItem].Remove(6000437);
        }

        /// <summary>
        /// The device writes a context file for the given firm codes, and its text goes to the
        /// server. The update files returned are applied to the container in order, and
        /// confirmation follows. An exception while applying an update stops the loop and skips
        /// confirmation, but the finally block still removes every temporary file known so far.
        /// </summary>
        internal static void ActivateRegularTicket(TicketActivationDetails details, RTSCommunicationManager rtsCm, CmCommunicationManager cm)
        {
            string stContextFilename = null;
            IList<string> contextUpdateFiles = null;
            try
            {
                bool bError;

                IEnumerable<uint> resultingFirmCodes;
                // The device may report a different set of firm codes than the one requested; when
                // it reports none, details.FirmCodes is used for the server request.
                stContextFilename = rtsCm.CreateContextFile(details.ContainerHandle, details.FirmCodes, out bError, out resultingFirmCodes);

                // A null or empty file name means no context was produced, and then nothing is
                // sent to the server or applied.
                if (!string.IsNullOrEmpty(stContextFilename))
                {
                    var remoteContext = AuthFile.ReadAllText(stContextFilename, Encoding.ASCII);
                    if (resultingFirmCodes == null)
                        resultingFirmCodes = details.FirmCodes;

                    // With license ids, the server is asked once per firm code for those licenses.
                    // Without them, the HashSet overload requests the ticket's update and stops at
                    // the first firm code the server accepts.
                    if (details.LicenseIds != null)
                        cm.CreateContextUpdateFile(details.TicketId, resultingFirmCodes, details.LicenseIds, remoteContext, out contextUpdateFiles);
                    else
                        cm.CreateContextUpdateFile(details.TicketId, new HashSet<uint>(resultingFirmCodes), remoteContext, out contextUpdateFiles);
                    if (contextUpdateFiles != null)
                    {
                        foreach (var contextUpdateFile in contextUpdateFiles)
                        {
                            rtsCm.ActivateUpdatedContextFile(contextUpdateFile, details.ContainerHandle, out bError);
                        }
                        
                        // Confirmation runs only after every update file has been applied without
                        // an exception.
                        ConfirmLicenseActivationOnUFCContainer(details, rtsCm, cm, resultingFirmCodes);
                    }
                }
            }
            finally
            {
                ActiveRegularTicket_CleanUp(stContextFilename, contextUpdateFiles);
            }
        }

        // Confirm activation of a license if dongle is an UFC that was touched it before.
        private static void ConfirmLicenseActivationOnUFCContainer(TicketActivationDetails details, RTSCommunicationManager rtsCm, CmCommunicationManager cm, IEnumerable<uint> rtsFirmCodes)
        {
            // Every error during confirmation is caught, so a failed confirmation never fails the
            // activation before it. A second context file is created after the updates. Its text
            // is sent with firm code 6000437 and the license ids, but only when license ids exist.
            // Example: serial "130-42" or "3-7" is confirmed, "13-5" is not.
            try {
                // Only containers whose serial starts with "130-" or "3-" are confirmed.
                if (details.ContainerSerial.StartsWith("130-", StringComparison.InvariantCultureIgnoreCase) || 
                    details.ContainerSerial.StartsWith("3-", StringComparison.InvariantCultureIgnoreCase))
                {
                    string stContextFilename = rtsCm.CreateContextFile(details.ContainerHandle, rtsFirmCodes, out _, out _);
                    if (!string.IsNullOrEmpty(stContextFilename) && details.LicenseIds != null)
                    {
                        string remoteContext = AuthFile.ReadAllText(stContextFilename, Encoding.ASCII);
                        cm.Confirm(details.TicketId, 6000437, details.LicenseIds.ToList(), remoteContext);
                    }
                    // This second context file is not known to ActiveRegularTicket_CleanUp, so it
                    // is deleted here.
                    if (AuthFile.Exists(stContextFilename))
                        AuthFile.Delete(stContextFilename);
                }
            } catch {}
        }

        /// <summary>
        /// Follows the same flow as the other overload, with two differences. A failure while
        /// applying one update file is ignored, so the remaining files are still tried. After each
        /// attempt, failed or not, a given container creates a license backup from that update file
        /// and the ticket.
        /// </summary>
        internal static void ActivateRegularTicket(TicketActivationDetails details, RTSCommunicationManager rtsCm, CmCommunicationManager cm, IOnlineDevice device, ILicenseContainer container)
        {
            string stContextFilename = null;
            IList<string> contextUpdateFiles = null;
            try
            {
                bool bError;
                
                IEnumerable<uint> resultingFirmCodes;
                stContextFilename = rtsCm.CreateContextFile(details.ContainerHandle, details.FirmCodes, out bError, out resultingFirmCodes);

                if (!string.IsNullOrEmpty(stContextFilename))
                {
                    string remoteContext = AuthFile.ReadAllText(stContextFilename, Encoding.ASCII);

                    if (resultingFirmCodes == null)
                        resultingFirmCodes = details.FirmCodes;

                    if (details.LicenseIds != null)
                        cm.CreateContextUpdateFile(details.TicketId, resultingFirmCodes, details.LicenseIds, remoteContext, out contextUpdateFiles);
                    else
                        cm.CreateContextUpdateFile(details.TicketId, new HashSet<uint>(resultingFirmCodes), remoteContext, out contextUpdateFiles);
                    if (contextUpdateFiles != null)
                    {
                        foreach (string stContextUpdateFilename in contextUpdateFiles)
                        {
                            try {
                                rtsCm.ActivateUpdatedContextFile(stContextUpdateFilename, details.ContainerHandle, out bError);
                            } catch {
                                // ignored
                            } finally {
                                if (container != null) { //create backup and update bin- file
                                    container.CreateLicenseBackup(stContextUpdateFilename, details.TicketId, device); 
                                }
                            }
                        }

                        ConfirmLicenseActivationOnUFCContainer(details, rtsCm, cm, resultingFirmCodes);
                    }
                }
            }
            finally
            {
                ActiveRegularTicket_CleanUp(stContextFilename, contextUpdateFiles);
            }
        }

        /// <summary>
        /// Deletes every update file first, then the context file. All errors are caught, so
        /// cleanup inside a finally block cannot replace an exception that is already propagating.
        /// </summary>
        private static void ActiveRegularTicket_CleanUp(string stContextFilename, IList<string> contextUpdateFiles)
        {
            try
            {
                if (contextUpdateFiles != null)
                {
                    foreach (var contextUpdateFile in contextUpdateFiles)
                    {
                        if (AuthFile.Exists(contextUpdateFile))
                            AuthFile.Delete(contextUpdateFile);
                    }
                }
                if (!string.IsNullOrEmpty(stContextFilename)
                    && AuthFile.Exists(stContextFilename))
                    AuthFile.Delete(stContextFilename);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        /// <summary>
        /// Returns the filtered containers that are not UFC containers and fills dongleToFirmCodes
        /// with the firm codes read from their licenses. Each returned container has an entry,
        /// empty when it holds no licenses. A UFC container may have a partial entry or none.
        /// </summary>
        internal static IList<ILicenseContainer> GetDongleInformation(RTSCommunicationManager rtsCommunicationManager, ILicenseContext context, out IDictionary<ILicenseContainer, HashSet<uint>> dongleToFirmCodes)
        {
            bool bSuccess;

            //read dongle list
            var dongleKeys = rtsCommunicationManager.ReadListOfDongles(out bSuccess);
            
            // Both results start empty and stay empty when the dongle list cannot be read or
            // contains no dongles.
            var dongleItems = new LList<ILicenseContainer>();
            dongleToFirmCodes = new LDictionary<ILicenseContainer, HashSet<uint>>();
            
            // The filter follows context.Container. Dongle keeps only hard dongles, SoftDongle
            // keeps all, and any other value keeps only those that are not hard dongles. Without a
            // context, all dongles are kept.
            Func<DongleItem, bool> fnIsFilterDongleType = null;
            if (context != null)
                // ReSharper disable once SwitchStatementMissingSomeCases
                switch (context.Container)
                {
                    case LicenseContainer.Dongle:
                        fnIsFilterDongleType = (container => container.IsHardDongle(out _));
                        break;
                    case LicenseContainer.SoftDongle:
                        fnIsFilterDongleType = (container => true);
                        break;
                    default:
                        fnIsFilterDongleType = (container => container.IsHardDongle(out _) == false);
                        break;
                }
            else
                fnIsFilterDongleType = (p => true);

            //add dongles which have a license
            if (bSuccess && dongleKeys != null && dongleKeys.Any())
            {
                //filter
                foreach (var dongle in dongleKeys.Where(fnIsFilterDongleType))
                {
                    // Each container is built from the dongle and the context's device, cast to
                    // IOnlineDevice5.
                    var dkContainer = new DeviceLicenseContainer(dongle, context.OnlineDevice as IOnlineDevice5);
                    var bIsUFC = false;

                    //read licenses
                    var licenses = rtsCommunicationManager.ReadLicenses(dkContainer.Handle, out bSuccess);
                    // A container without licenses still gets an empty set, so that callers can
                    // index the map by any returned container.
                    if (licenses != null && licenses.Count > 0)
                    {
                        foreach (var lic in licenses)
                        {
                            // Product code 13 with firm code 5000304 or 6000437 marks the
                            // container as UFC. The loop stops there, so later licenses are not
                            // recorded. Example: firm codes 100, then 5000304 with product code
                            // 13, then 200 leave {100} in the map, and the container is not
                            // returned.
                            if (lic.ProductCode == 13) //UFC license
                            {
                                // 5000304 = CM_FIRM_SWU_ELREVIA_UTILITIES
                                // 6000437 = CM_FIRM_SWUS_ELREVIA_UNIQUEFIRMCODE
                                if (lic.FirmCode == 5000304 || lic.FirmCode == 6000437) {
                                    bIsUFC = true;
                                    break;
                                }
                            }

                            // Firm codes go into a set, so several licenses under one firm code
                            // give a single entry.
                            if (dongleToFirmCodes.TryGetValue(dkContainer, out var dwLicenseIds))
                                dwLicenseIds.Add(lic.FirmCode);
                            else
                            {
                                dwLicenseIds = new HashSet<uint>();
                                dwLicenseIds.Add(lic.FirmCode);
                                dongleToFirmCodes[dkContainer] = dwLicenseIds;
                            }
                        }
                    }
                    else
                        //need empty entry.
                        dongleToFirmCodes[dkContainer] = new HashSet<uint>();

                    if (bIsUFC == false)
                        dongleItems.Add(dkContainer);
                }
            }
            return dongleItems;
        }

        /// <summary>
        /// A fixed licensing context for ActivateLicense: a SoftDongle container, a device target
        /// and the given device, which must not be null.
        /// </summary>
        private class ScriptingLicensingContext : ILicenseContext
        {
            public ScriptingLicensingContext(IOnlineDevice5 device)
            {
                OnlineDevice = device ?? throw new ArgumentNullException("device");
            }
            public LicenseContainer Container { get { return LicenseContainer.SoftDongle; } }
            public IOnlineDevice OnlineDevice { get; private set; }
            public LicenseTarget Target { get { return LicenseTarget.Device; } }
        }
    }


    /// <summary>
    /// Carries the inputs of one activation from ActivateLicense into ActivateRegularTicket and on
    /// to the confirmation step.
    /// </summary>
    class TicketActivationDetails
    {
        internal long ContainerHandle { get; set; }
        internal string TicketId { get; set; }
        /// <summary>
        /// When null, ActivateRegularTicket requests the update without license ids and
        /// confirmation is skipped.
        /// </summary>
        internal IEnumerable<int> LicenseIds { get; set; }
        internal IEnumerable<uint> FirmCodes { get; set; }
        /// <summary>
        /// Only its prefix is read, to decide whether the activation is confirmed.
        /// </summary>
        internal string ContainerSerial { get; set; }
    }

    /// <summary>
    /// Wraps the CodeMeterWeb calls to the license server. Each call uses one of the endpoint URLs
    /// built by SetUrls, and a refusal from the server reaches the caller as an exception.
    /// </summary>
    class CmCommunicationManager
    {
        private string _stUrlActivation;
        private string _stUrlReturnLicense;
        private string _stUrlTicketInformation;
        private string _stUrlConfirmLicenseUpdate;
        private string _stUrlGetLicenses;

        internal CmCommunicationManager(string stUrl)
        {
            SetUrls(stUrl);
        }

        /// <summary>
        /// Appends fixed gateway paths to the base URL, so base X gives X/gateways/getLicenses.php
        /// for the license endpoint. No separator is checked or added.
        /// </summary>
        internal void SetUrls(string stUrlServer)
        {
            _stUrlActivation = stUrlServer + "/gateways/getFirstLicense.php";
            _stUrlReturnLicense = stUrlServer + "/gateways/returnLicenses.php";
            _stUrlTicketInformation = stUrlServer + "/gateways/getTicketInformation.php";
            _stUrlConfirmLicenseUpdate = stUrlServer + "/gateways/confirmLicenseUpdate.php";
            _stUrlGetLicenses = stUrlServer + "/gateways/getLicenses.php";
        }

        /// <summary>
        /// Requests an activation per firm code with the same license ids and context. Each success
        /// is written to a temporary file named firmCode_index.WibuCmRaU, where index counts only
        /// successes. It throws only when the last firm code failed with a non-empty message and no
        /// file was written. Example: firm code 10 succeeds (10_0) and 20 fails, so no exception is
        /// thrown and one file is returned.
        /// </summary>
        internal void CreateContextUpdateFile(String stTicketId, IEnumerable<uint> firmCodes, IEnumerable<int> licenseIds, String remoteContext, out IList<string> filenames)
        {
            LList<string> contextUpdateFiles = new LList<string>();

            int index = 0;
            string stLicenseContent = null;
            string stErrorMessage = null;
            foreach (uint firmCode in firmCodes)
            {
                stErrorMessage = string.Empty;
                string resultContext;
                if (CodeMeterWeb.PerformLicenseActivation(stTicketId, licenseIds, firmCode, remoteContext, _stUrlGetLicenses, out resultContext, out stLicenseContent))
                {
                    var tempFilename = LicenseHelper.GetTemporaryAbsoluteFilename(firmCode + "_" + index + ".WibuCmRaU");
                    AuthFile.WriteAllText(tempFilename, resultContext);
                    
                    contextUpdateFiles.Add(tempFilename);
                    ++index;
                }
                else
                    stErrorMessage = stLicenseContent;
            }

            if (string.IsNullOrEmpty(stErrorMessage) == false && contextUpdateFiles.Any() == false)
            {
                filenames = null;
                throw new Exception(stLicenseContent);
            }

            filenames = contextUpdateFiles.AsReadOnly();
        }

        /// <summary>
        /// Tries the firm codes in set order and stops after the first one the server accepts, so
        /// at most one file is returned. Only the failure of the last attempted code is kept. When
        /// it is a WebException with a response, the response body becomes the message of an
        /// ApplicationException.
        /// </summary>
        internal void CreateContextUpdateFile(String stTicketId, HashSet<uint> firmCodes, String remoteContext, out IList<string> filenames)
        {
            LList<string> contextUpdateFiles = new LList<string>();
            Exception exLast = null;
            int index = 0;
            foreach (var firmCode in firmCodes)
            {
                exLast = null;
                try
                {
                    //try accessing the CM server. In any case: first try only the specific license. let the server decide which one is applicable.
                    var result = CodeMeterWeb.PerformUpdate(stTicketId, firmCode, remoteContext, _stUrlActivation, true);
                    var tempFilename = LicenseHelper.GetTemporaryAbsoluteFilename(firmCode + "_" + index + ".WibuCmRaU");
                    AuthFile.WriteAllText(tempFilename, result);

                    //back to normal.
                    exLast = null;
                    contextUpdateFiles.Add(tempFilename);
                    ++index;
                    break;
                }
                catch (Exception ex)
                {
                    exLast = ex;
                }
            }
            //if last error is not null, someting went wrong.
            if (exLast != null)
            {
                filenames = null;
                WebException ex = exLast as WebException;
                if (ex != null && ex.Response != null)
                {
                    using (var sr = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        throw new ApplicationException(sr.ReadToEnd());
                    }
                }
            }
            filenames = contextUpdateFiles.AsReadOnly();
        }

        /// <summary>
        /// Asks the server to return licenses for one firm code. The single result is written to a
        /// temporary file with index 0 and its path is handed back. A refusal throws with the
        /// server's error text.
        /// </summary>
        internal void ReturnLicense(String stTicketId, uint nFirmCode, IList<int> licenseIds, String remoteContext
            , out string stUpdateContextFilename)
        {
            int index = 0;
            stUpdateContextFilename = null;
            if (CodeMeterWeb.ReturnLicense(stTicketId, licenseIds, nFirmCode, remoteContext, _stUrlReturnLicense
                , out var resultUpdateFile, out var resultError))
            {
                var tempFilename = LicenseHelper.GetTemporaryAbsoluteFilename(nFirmCode + "_" + index + ".WibuCmRaU");
                AuthFile.WriteAllText(tempFilename, resultUpdateFile);
                stUpdateContextFilename = tempFilename;
            }
            else
                throw new Exception(resultError);
        }

        /// <summary>
        /// A null answer is turned into an exception carrying the server's error text, so callers
        /// always get either ticket information or an exception.
        /// </summary>
        internal ITicketInformation GetTicketInformation(String stTicketId)
        {
            var ticketInformation = CodeMeterWeb.GetTicketInformation(stTicketId, _stUrlTicketInformation, out var stError);
            if (ticketInformation == null)
                throw new Exception(stError);
            return ticketInformation;
        }

        /// <summary>
        /// Returns true whenever it returns; a refused confirmation throws instead of returning
        /// false.
        /// </summary>
        internal bool Confirm(String stTicketId, uint nFirmCode, IList<int> licenseIds, String remoteContext)
        {
            var bResult = true;
            if (CodeMeterWeb.ConfirmLicenseUpdate(stTicketId, licenseIds, nFirmCode, remoteContext, _stUrlConfirmLicenseUpdate, out var stError) == false)
                throw new Exception(stError);
            return bResult;
        }

    }
}
