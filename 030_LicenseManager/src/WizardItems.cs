using System.Collections.Generic;
using PELTELOR.ElreVia.LicenseManagement;
using PELTELOR.ElreVia.Utilities;

namespace LicenseManager
{
    /// <summary>A licence container in the wizard's container lists.</summary>
    internal class ContainerItem
    {
        internal ContainerItem(ILicenseContainer container) { Container = container; }
        internal ILicenseContainer Container { get; }
        public override string ToString() => Container.DisplayName;
    }

    /// <summary>A licence server in the server list: the company it serves and its URL.</summary>
    internal class LicenseServer
    {
        internal LicenseServer(string stName, string stUrl) { Name = stName; Url = stUrl; }
        internal string Name { get; }
        internal string Url { get; }
        public override string ToString() => Name + " (" + Url + ")";
    }

    /// <summary>A software vendor in the request page's list: company, firm code and activation mail.</summary>
    internal class SoftwareVendor
    {
        internal SoftwareVendor(string stName, uint nFirmCode, string stMail) { Name = stName; FirmCode = nFirmCode; Mail = stMail; }
        internal string Name { get; }
        internal uint FirmCode { get; }
        internal string Mail { get; }
        public override string ToString() => Name + " (" + FirmCode + ")";
    }

    /// <summary>The licences of one ticket (or mixed-ticket peer) to activate for one firm code on one server.</summary>
    internal class LicenseActivationContext : ILicenseActivationContext
    {
        internal LicenseActivationContext(string stUrl, string stTicketId, uint nFirmCode, string stCmActId)
        {
            Url = stUrl;
            TicketId = stTicketId;
            FirmCode = nFirmCode;
            CmActId = stCmActId;
        }

        public string Url { get; }
        public string TicketId { get; set; }
        public uint FirmCode { get; }
        internal string CmActId { get; }
        internal LList<int> InternalList { get; set; }

        public IEnumerable<int> LicenseIds
        {
            get { return InternalList; }
            set { InternalList = value == null ? null : new LList<int>(value); }
        }
    }
}
