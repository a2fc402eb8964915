/*
 * Holds fixed English texts for the license dialogs. The texts containing {0} are format strings
 * that need exactly one argument when passed to string.Format.
 */
namespace LicenseManager.Properties
{
    internal static class Resources
    {
        internal static string InvalidTicketId => "The ticket ID is invalid. A ticket ID has the form XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.";
        internal static string NoOpenLicenseFound => "No open license found.";
        internal static string SelectAtLeastOneLicense => "Please select at least one license.";
        internal static string LicenseServerRequired => "Please enter a license server.";
        internal static string FirmCodeRequired => "Please select a software vendor or enter a firm code.";
        internal static string FilePathRequired => "Please enter a file path.";
        internal static string LicenseSuccessfullyInstalled => "The license was installed on '{0}'.";
        internal static string LicenseNotInstalled => "The license could not be installed on '{0}'.";
        /// <summary>
        /// With a count of 3 this formats as "3 license(s) selected".
        /// </summary>
        internal static string NumberSelectedText => "{0} license(s) selected";
    }
}
