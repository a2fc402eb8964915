namespace PELTELOR.ElreVia.Main.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>Strongly typed access to Resources.resx.</summary>
    internal class Resources
    {
        static ResourceManager s_resourceMan;

        internal static ResourceManager ResourceManager =>
            s_resourceMan ?? (s_resourceMan = new ResourceManager("PELTELOR.ElreVia.Main.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string CheckingLicenses => ResourceManager.GetString("CheckingLicenses", Culture);
        internal static string ClearDeferred => ResourceManager.GetString("ClearDeferred", Culture);
        internal static string CompleteDeferredInstallFailed => ResourceManager.GetString("CompleteDeferredInstallFailed", Culture);
        internal static string Cancel => ResourceManager.GetString("Cancel", Culture);
        internal static string Error => ResourceManager.GetString("Error", Culture);
        internal static string FrameInstantiationFailed => ResourceManager.GetString("FrameInstantiationFailed", Culture);
        internal static string Initialize => ResourceManager.GetString("Initialize", Culture);
        internal static string InstallationCorruptedCaption => ResourceManager.GetString("InstallationCorruptedCaption", Culture);
        internal static string InstallationCorruptedMessage => ResourceManager.GetString("InstallationCorruptedMessage", Culture);
        internal static string InvalidProfile => ResourceManager.GetString("InvalidProfile", Culture);
        internal static string LicenseMissingContinue => ResourceManager.GetString("LicenseMissingContinue", Culture);
        internal static string LicenseMissingNoUI => ResourceManager.GetString("LicenseMissingNoUI", Culture);
        internal static string NoScriptEngine => ResourceManager.GetString("NoScriptEngine", Culture);
        internal static string OptionCultureDescription => ResourceManager.GetString("OptionCultureDescription", Culture);
        internal static string OptionProfileDescription => ResourceManager.GetString("OptionProfileDescription", Culture);
        internal static string PendingDeferredInstallationsFound => ResourceManager.GetString("PendingDeferredInstallationsFound", Culture);
        internal static string PendingDeferredInstallationsFoundWithProcessesRunning => ResourceManager.GetString("PendingDeferredInstallationsFoundWithProcessesRunning", Culture);
        internal static string PleaseSpecifyAProfile => ResourceManager.GetString("PleaseSpecifyAProfile", Culture);
        internal static string SelectProfile => ResourceManager.GetString("SelectProfile", Culture);
        internal static string SwitchNoUIDescription => ResourceManager.GetString("SwitchNoUIDescription", Culture);
        internal static string SwitchSkipUnlicensedPluginsDescription => ResourceManager.GetString("SwitchSkipUnlicensedPluginsDescription", Culture);
    }
}
