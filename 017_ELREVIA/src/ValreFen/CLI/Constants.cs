/*
 * Holds the option and switch texts used on the command line. Option constructors take these
 * names, and System.CommandLine binds them by name to handler parameters and to
 * FixedInstallationArgs properties. A constant and the matching parameter or property name must
 * therefore be renamed together.
 */
namespace ValreFen.CLI
{
    internal static class Constants
    {
        // Options
        public const string AdditionalFolderOption = "--location";
        /// <summary>
        /// AddOnIdOption and the two version options are short, generic names, so each command has
        /// to use at most one option per text.
        /// </summary>
        public const string AddOnIdOption = "--id";
        /// <summary>
        /// AddOnVersionOption and SetupVersionOption both map to "--version". One command
        /// registering both would create a duplicate option name.
        /// </summary>
        public const string AddOnVersionOption = "--version";
        public const string BitOption = "--bit";
        public const string BuildOption = "--build";
        /// <summary>
        /// Bound to the channelFile handler parameter and to the ChannelFile property by name.
        /// </summary>
        public const string ChannelFileOption = "--channelFile";
        public const string ChannelOption = "--channel";
        /// <summary>
        /// Read by the can-create command through ProductIdBuilder's CompleteOption to choose which
        /// patch-id listing it prints.
        /// </summary>
        public const string CompleteOption = "--complete";
        public const string CustomizationOption = "--customization";
        /// <summary>
        /// Bound to the DestinationFolder property, which overrides the artifact-path search when
        /// it is set.
        /// </summary>
        public const string DestinationFolderOption = "--destinationFolder";
        public const string GenerationOption = "--generation";
        public const string HotfixOption = "--hotfix";
        public const string MinimalOption = "--minimal";
        public const string InstallationNameOption = "--installationName";
        public const string InteractiveOption = "--interactive";
        public const string NoAdditionalFolderOption = "--noadditionalfolder";
        /// <summary>
        /// Written in lower case to match the outputfile handler parameters in the discover and get
        /// commands.
        /// </summary>
        public const string OutputFileOption = "--outputfile";
        public const string PatchOption = "--patch";
        public const string PluginsOption = "--plugins";
        public const string PluginFileOption = "--pluginFile";
        public const string ProductOption = "--product";
        /// <summary>
        /// Bound to ProductId. In the fixed-installation command, it counts toward the exactly-one
        /// identifying-option rule.
        /// </summary>
        public const string ProductIdOption = "--productId";
        public const string ProjectOption = "--project";
        public const string SearchCriteriaFileOption = "--searchCriteriaFile";
        public const string SearchCriteriaOption = "--searchCriteria";
        public const string SetupVersionOption = "--version";
        public const string SkipCertValidationOption = "--skipCertValidation";
        public const string SourceFileOption = "--sourcefile";
        public const string StartArgsOption = "--startArgs";
        public const string ThumbprintOption = "--thumbprint";
        public const string TypeFileOption = "--typeFile";
        public const string TypesOption = "--types";
        public const string TargetDirectoryOption = "--targetDirectory";
        public const string InstallAddOnsOption = "--installAddOns";
        public const string AdvancedOption = "--advanced";
        public const string SkipMinimalOption = "--skipMinimal";
        
        // Switches
        public const string CanCreateInstallationSwitch = "--canCreateInstallation";
        /// <summary>
        /// Switch names start with "--" like options, so each command is invoked as a leading
        /// token, for example --getInstallations --minimal.
        /// </summary>
        public const string CreateInstallationFromFileSwitch = "--createInstallationFromFile";
        public const string CreateInstallationSwitch = "--createInstallation";
        /// <summary>
        /// Names the command that requires exactly one of product id, version, channel, channel
        /// file, plugins or plugin file.
        /// </summary>
        public const string CreateFixedInstallationSwitch = "--createFixedInstallation";
        public const string CreateSuitableInstallationSwitch = "--createSuitableInstallation";
        public const string DiscoverAddOnsSwitch = "--discoverAddOns";
        public const string DiscoverAddOnUpdatesSwitch = "--discoverAddOnUpdates";
        public const string DiscoverSetupUpdatesSwitch = "--discoverSetupUpdates";
        public const string GetAddOnsSwitch = "--getAddOns";
        public const string GetAddOnSwitch = "--getAddOn";
        public const string GetInstallationsSwitch = "--getInstallations";
        public const string GetInstallationSwitch = "--getInstallation";
        public const string InstallAddOnFromFileSwitch = "--installAddOnFromFile";
        public const string InstallAddOnSwitch = "--installAddOn";
        public const string RemoveAllInstallationsSwitch = "--removeAllInstallations";
        public const string RemoveInstallationSwitch = "--removeInstallation";
        public const string SearchInstallationSwitch = "--searchInstallation";
        public const string SelfUpdateSwitch = "--selfUpdate";
        public const string StartInstallationSwitch = "--startInstallation";
        public const string UninstallAddOnSwitch = "--uninstallAddOn";
        public const string UpdateSwitch = "--update";
    }
}
