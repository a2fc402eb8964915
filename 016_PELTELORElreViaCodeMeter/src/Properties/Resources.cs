/*
 * Holds the message shown when a required licence is on no dongle or soft container.
 */
namespace PELTELOR.ElreVia.CodeMeter.Properties
{
    internal static class Resources
    {
        /// <summary>{0} name, {1} description, {2} company.</summary>
        internal static string RequiredLicenseMessage => "The license '{0}' ({1}) of {2} is required but was not found on any dongle or soft container.";
    }
}
