/*
 * Fixed user-visible texts of the device communication editor: container kinds, the default
 * licence server and two licence error messages.
 */
namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
    internal static class Strings
    {
        internal static string HardDongleText => "Dongle";
        internal static string SoftcontainerText => "Soft container";
        /// <summary>The licence server when the OEM customization names none.</summary>
        internal static string LicenseServer3S => "http://localhost";
        internal static string ReloadLicenseFromServerError => "The license could not be loaded again from the license server.";
        internal static string RestoreLicenseError => "The license could not be restored on the device.";
    }
}
