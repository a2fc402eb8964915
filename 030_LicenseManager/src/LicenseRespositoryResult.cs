/*
 * Carries the outcome of a license selection: ticket ID, selected and unselected license IDs, firm
 * codes and a mixed flag, all set once by the constructor and read-only afterwards.
 */
using System.Collections.Generic;
using PELTELOR.ElreVia.LicenseManagement;

namespace LicenseManager
{
    public class LicenseRespositoryResult : ILicenseRepositoryResult
    {
        #region ILicenseRepositoryResult Members
        /// <summary>
        /// The third argument is the unselected IDs and the fourth the firm codes. Sequences are
        /// stored as given, not copied.
        /// </summary>
        public LicenseRespositoryResult(string stTicketId, IEnumerable<int> licenses, IEnumerable<int> unselectedLicenses, IEnumerable<uint> firmCodes, bool bMixedTicket)
        {
            TicketId = stTicketId;
            SelectedLicenseIds = licenses;
            FirmCodes = firmCodes;
            MixedTicket = bMixedTicket;
            UnselectedLicenseIds = unselectedLicenses;
        }

        public string TicketId
        {
            get;
            private set;
        }

        public IEnumerable<int> SelectedLicenseIds
        {
            get;
            private set;
        }

        public IEnumerable<uint> FirmCodes
        {
            get;
            private set;
        }

        public bool MixedTicket
        {
            get;
            private set;
        }

        public IEnumerable<int> UnselectedLicenseIds
        {
            get;
            private set;
        }
        #endregion
    }
}
