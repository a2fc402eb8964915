namespace PELTELOR.ElreVia.OnlineHelp.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>Strongly typed access to Resources.resx.</summary>
    internal class Resources
    {
        static ResourceManager s_resourceMan;

        internal static ResourceManager ResourceManager =>
            s_resourceMan ?? (s_resourceMan = new ResourceManager("PELTELOR.ElreVia.OnlineHelp.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string CannotNavigateOnlineHelp => ResourceManager.GetString("CannotNavigateOnlineHelp", Culture);
        internal static string CannotStartOnlineHelp => ResourceManager.GetString("CannotStartOnlineHelp", Culture);
        internal static string HelpContentsCommand_Description => ResourceManager.GetString("HelpContentsCommand_Description", Culture);
        internal static string HelpContentsCommand_Name => ResourceManager.GetString("HelpContentsCommand_Name", Culture);
        internal static string HelpIndexCommand_Description => ResourceManager.GetString("HelpIndexCommand_Description", Culture);
        internal static string HelpIndexCommand_Name => ResourceManager.GetString("HelpIndexCommand_Name", Culture);
        internal static string HelpSearchCommand_Description => ResourceManager.GetString("HelpSearchCommand_Description", Culture);
        internal static string HelpSearchCommand_Name => ResourceManager.GetString("HelpSearchCommand_Name", Culture);
        internal static string OnlineHelpOptionLogFile_Description => ResourceManager.GetString("OnlineHelpOptionLogFile_Description", Culture);
    }
}
