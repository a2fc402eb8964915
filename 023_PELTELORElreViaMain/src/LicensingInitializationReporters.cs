using System;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Licensing;
using PELTELOR.ElreVia.Main.Properties;

namespace PELTELOR.ElreVia.Main
{
    /// <summary>Asks the user whether ELREVIA starts without the unlicensed plug-in.</summary>
    class LicensingInitializationReporter : ILicensingInitializationReporter
    {
        public bool ContinueWithoutLicense(string stPlugInTitle) =>
            MessageBox.Show(string.Format(Resources.LicenseMissingContinue, stPlugInTitle), "ELREVIA", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>The console cannot ask: a missing licence ends the start unless --skipunlicensedplugins is given.</summary>
    class NoUiLicensingInitializationReporter : ILicensingInitializationReporter
    {
        public bool ContinueWithoutLicense(string stPlugInTitle)
        {
            Console.Error.WriteLine(Resources.LicenseMissingNoUI, stPlugInTitle);
            return false;
        }
    }

    /// <summary>--skipunlicensedplugins: unlicensed plug-ins are left out without asking.</summary>
    class SkipUnlicensedPluginsLicensingInitializationReporter : ILicensingInitializationReporter
    {
        public bool ContinueWithoutLicense(string stPlugInTitle) => true;
    }
}
