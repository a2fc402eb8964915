// Stand-in for the IDE host framework: the licence manager's contracts (licence containers, licence infos,
// activation contexts, the ticket repository). The licence manager itself is not here; nothing is licensed.
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Online;

namespace PELTELOR.ElreVia.LicenseManagement
{
    /// <summary>The kind of container a licence goes to; the two spellings name the same kinds.</summary>
    public enum LicenseContainer { SOFTCONTAINER, PROTECTIONDEVICE, SoftDongle = SOFTCONTAINER, Dongle = PROTECTIONDEVICE }

    public enum LicenseTarget { RUNTIMESYSTEM, Device = RUNTIMESYSTEM }

    public enum LicenseState { Active, MaxLoginsReached, Grace }

    public interface ILicenseInfo
    {
        uint FirmCode { get; }
        uint ProductCode { get; }
        string Name { get; }
        string Description { get; }
        string Company { get; }
        string ActivationUrl { get; }
        string ActivationMail { get; }
        uint UnitCounter { get; }
        bool GetQuantity(out uint nQuantity, out string stAddition);
        uint UsagePeriod { get; }
        uint FeatureMap { get; }
        DateTime ActivationTime { get; }
        DateTime ExpirationTime { get; }
        LicenseState State { get; }
        bool IsAPLicense { get; }
        bool AllowNetwork { get; }
    }

    public interface ILicenseContext
    {
        LicenseContainer Container { get; }
        IOnlineDevice OnlineDevice { get; }
        LicenseTarget Target { get; }
    }

    public interface ILicenseActivationContext
    {
        string Url { get; }
        string TicketId { get; }
        uint FirmCode { get; }
        IEnumerable<int> LicenseIds { get; set; }
    }

    public interface ILicenseContainer
    {
        string DisplayName { get; }
        long Handle { get; }
        string SerialNumber { get; }
        bool CanBlink { get; }
        bool CanUpdateLicenses { get; }
        bool CanReturnLicense { get; }
        void Blink();
        bool Activate(string stUrl, string stTicketId, IEnumerable<uint> firmCodes, IEnumerable<int> licenseIds);
        bool ActivateMixedTicket(IEnumerable<ILicenseActivationContext> activationContexts, IEnumerable<int> uncheckedLicenseIds);
        void CreateContextFile(IEnumerable<uint> firmCodes, string stFileName);
        bool InstallUpdateFile(string stFilename);
        bool ReturnLicense(string stTicketId, uint nFirmCode, string stUrl, IEnumerable<int> licenseIds);
        void CreateLicenseBackup(string licensePath, string ticketId, IOnlineDevice device);
    }

    public interface ILicenseContainer2 : ILicenseContainer
    {
        IEnumerable<uint> FirmCodes { get; }
        bool CanRestoreLicense { get; }
        bool CanBorrowLicense { get; }
        void RestoreLicense(string deviceSerial, string ticketId);
    }

    /// <summary>Activates the licences of a ticket on a runtime device.</summary>
    public interface ILicenseActivationPerformer
    {
        void ActivateLicense(IOnlineDevice5 onlineDevice, string stTicket, string stUrl, params string[] licenseNames);
    }

    /// <summary>The stored tickets.</summary>
    public interface ILicenseRepository
    {
        void Initialize(string stRepositoryPath);
        bool AddTicket(string stTicketId);
        bool RemoveTicket(string stTicketId);
        IEnumerable<string> Tickets { get; }
    }

    public interface ILicenseRepositoryResult
    {
        string TicketId { get; }
        IEnumerable<int> SelectedLicenseIds { get; }
        IEnumerable<int> UnselectedLicenseIds { get; }
        IEnumerable<uint> FirmCodes { get; }
        bool MixedTicket { get; }
    }

    /// <summary>Lets the user pick licences of a stored ticket; null when cancelled.</summary>
    public interface ILicenseRepositoryService
    {
        ILicenseRepositoryResult Invoke();
    }
}
