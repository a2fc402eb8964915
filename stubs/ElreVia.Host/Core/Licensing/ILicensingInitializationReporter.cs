// Stand-in for the IDE host framework: receives the outcome of the plug-in licence checks.
namespace PELTELOR.ElreVia.Core.Licensing
{
    public interface ILicensingInitializationReporter
    {
        /// <summary>Called for each licence-protected plug-in of the profile without a licence.
        /// True starts without that plug-in; false ends the start (exit code 1).</summary>
        bool ContinueWithoutLicense(string stPlugInTitle);
    }
}
