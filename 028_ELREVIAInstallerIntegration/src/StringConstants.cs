/*
 * Shared string keys: the OEM customization section for installer options and the auxiliary entry
 * name for stored inspection data.
 */
namespace ELREVIA.InstallerIntegration
{
    static class StringConstants
    {
        internal const string INSTALLER_INTEGRATION = "InstallerIntegration";
        internal const string PROJECT_INSPECTION = "ProjectInspection";
        internal const string MISSING_PLUGINS_EXTENSION = "missing.plugins";
        internal const string AUX_PROJECTINSPECTION_DATA = "ProjectInspectionData";
    }
}
