/*
 * Gives static access to the LINT data types and LREAL data type codegenerator target settings.
 * Each property read looks the setting up again by its path in the target settings provider, so
 * nothing is cached here.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.TargetSettings;

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>
    /// Class <c>LocalTargetSettings</c> represents our interface to the Target
    /// </summary>
	[TypeGuid("{63EE448B-1A68-4601-B4F0-DF04DC96B50C}")]
    internal class LocalTargetSettings : ITargetSettingsUser
    {
        internal static IRegisteredTargetSetting LintDataTypes => APEnvironment.TargetSettingsProvider.GetSetting("codegenerator\\lint-data-types");

        internal static IRegisteredTargetSetting LRealDataType => APEnvironment.TargetSettingsProvider.GetSetting("codegenerator\\lreal-data-type");
    }
}
