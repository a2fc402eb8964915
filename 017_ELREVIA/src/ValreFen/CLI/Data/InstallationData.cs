namespace ValreFen.CLI.Data
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using ELREVIA.Installer;
	using ELREVIA.Installer.Models;
	using Newtonsoft.Json;

	/// <summary>
	/// Represents information about a ELREVIA installation for display in JSON format.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn, ItemNullValueHandling = NullValueHandling.Ignore)]
	[DebuggerDisplay("Installation: {Setup.Key} - {Setup.Version} - '{Name}')")]
	public sealed class InstallationData : IInstallationInfo
	{
		/// <summary>
		/// Gets the product specific data of the installation for display in the command-line-interface.
		/// </summary>
		[JsonProperty("ProductId")]
		public ProductIdData ProductIdData { get; }

		/// <summary>
		/// Gets the product specific data of the installation.
		/// </summary>
		[JsonIgnore]
		public IProductId ProductId => ProductIdData;

		/// <summary>
		/// Gets the unique ID of the installation for display.
		/// </summary>
		[JsonProperty("Id")]
		public Guid InstallationId { get; }

		/// <summary>
		/// Gets the name of the installation for display.
		/// </summary>
		[JsonProperty(nameof(Name))]
		public string Name { get; }

		/// <summary>
		/// Gets the location of the installation parent directory for display.
		/// </summary>
		[JsonProperty(nameof(Location))]
		public string Location { get; set; }

		/// <summary>
		/// Gets the folders containing the profiles, plugins, executable and configuration files.
		/// </summary>
		[JsonProperty(nameof(RootDirectory))]
		public string RootDirectory { get; }

		/// <summary>
		/// Gets the directory where the application is installed for display.
		/// </summary>
		[JsonProperty("InstallationPath")]
		public string AdditionalRootDirectory { get; }

		/// <summary>
		/// Gets the relative path to the profiles, if the installation supports standalone installations.
		/// </summary>
		[JsonIgnore]
		public string RelativeProfilesPath => IsAdditionalFolder ? null : "Profiles";

		/// <summary>
		/// Gets the relative path to the plugins, if the installation supports standalone installations.
		/// </summary>
		[JsonIgnore]
		public string RelativePluginsPath => IsAdditionalFolder ? null : "Plugins";

		/// <summary>
		/// Gets the relative path to the common data directory, if the installation supports standalone installations.
		/// </summary>
		[JsonIgnore]
		public string RelativeCommonPath => IsAdditionalFolder ? null : "Common";

		/// <summary>
		/// Gets the executable file name.
		/// </summary>
		[JsonIgnore]
		public string ExecutableFileName { get; } = "ELREVIA.exe";

		/// <summary>
		/// Gets or sets the setup specific data of the installation for display in the command-line-interface.
		/// </summary>
		[JsonProperty(nameof(Setup))]
		public SetupIdData Setup { get; set; }

		/// <summary>
		/// Gets the unique key of the installation.
		/// </summary>
		[JsonProperty(nameof(Key))]
		public string Key { get; }

		/// <summary>
		/// Gets a value indicating whether a standalone information is available and supports installation.
		/// </summary>
		[JsonProperty(nameof(SupportsSharedInstallation))]
		public bool SupportsSharedInstallation { get; }

		/// <summary>
		/// Gets a value indicating whether the installation is an additional folder.
		/// </summary>
		[JsonProperty(nameof(IsAdditionalFolder))]
		public bool IsAdditionalFolder { get; }

		/// <summary>
		/// Gets the list of profile files inside the directory.
		/// </summary>
		[JsonProperty(nameof(ProfileFiles))]
		public IEnumerable<string> ProfileFiles { get; }

		/// <summary>
		/// Gets or sets the settings data of the installation.
		/// </summary>
		[JsonProperty(nameof(Settings))]
		public InstallationSettingsData Settings { get; set; }

		/// <summary>
		/// Gets or sets the list of add-ons installed in the installation.
		/// </summary>
		[JsonProperty(nameof(AddOns))]
		public IEnumerable<AddOnData> AddOns { get; set; }

		/// <summary>
		/// Gets or sets why the installation could not be read, if it could not.
		/// </summary>
		[JsonProperty(nameof(Error))]
		public string Error { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the installation runs on this system.
		/// </summary>
		[JsonProperty(nameof(IsCompatible))]
		public bool IsCompatible { get; set; }

		/// <summary>
		/// Gets or sets the product id of the installation and the repository it came from.
		/// </summary>
		[JsonProperty(nameof(Product))]
		public UniqueIdData Product { get; set; }

		/// <summary>
		/// Gets or sets the uninstaller of the installation.
		/// </summary>
		[JsonProperty(nameof(Uninstaller))]
		public UninstallerData Uninstaller { get; set; }

		/// <summary>
		/// Gets or sets the setup version of the installation.
		/// </summary>
		[JsonProperty(nameof(Version))]
		public object Version { get; set; }

		/// <summary>
		/// Duplicating is not supported for the display data.
		/// </summary>
		/// <param name="name">The name of the duplicate.</param>
		/// <returns>Never returns.</returns>
		public IInstallationInfo Duplicate(string name)
		{
			// The object only carries data read back for JSON output, so it has no backing
			// installation to copy from, and every call throws.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Selecting a profile is not supported for the display data.
		/// </summary>
		/// <param name="availableProfiles">The available profiles.</param>
		/// <param name="executableName">The executable name.</param>
		/// <param name="context">The startup context.</param>
		/// <returns>Never returns.</returns>
		public string SelectProfile(IEnumerable<string> availableProfiles, string executableName, StartupContext context)
		{
			// Choosing a profile would need a live installation and a startup context. This
			// display object holds neither, so every call throws.
			throw new NotSupportedException();
		}
	}
}
