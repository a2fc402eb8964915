/*
 * Defines the options of the create installation command and wires up its handler. The constructor
 * registers each option from the option set's All list. It then installs a handler that first
 * calls into the installer services provider and then runs CreateInstallationAsync with the parse
 * result and console. GetDownloadableAddOns turns the add-on option's text into package ids and
 * asks the installation factory for the matching artifacts.
 */
namespace ELREVIA.ValreFen.CLI
{
	using System;
	using System.Collections.Generic;
	using System.CommandLine;
	using System.CommandLine.Parsing;
	using System.IO;
	using global::ValreFen.CLI;
	using ELREVIA.Installer;
	using ELREVIA.Installer.Models;
	using ELREVIA.Installer.Services;

	/// <summary>
	/// The options of the create installation command and the add-on lookup of its handler.
	/// </summary>
	public sealed partial class CreateInstallationCommand
	{
		private readonly IServiceProvider _services;

		public CreateInstallationCommand(IServiceProvider services) : base(Constants.CreateInstallationSwitch, Resources.CreateInstallationDescription)
		{
			_services = services;
			// Options here is the private option set declared below, not the inherited command
			// list. Its property initializer has already run, so All is ready. An option that is
			// missing from All is never added to the command and so cannot be parsed.
			foreach (var option in Options.All)
				AddOption(option);
			// The engine's install services work over the repositories of this run's installer services.
			Handler = CommandHandler.Create((ParseResult parseResult, IConsole console) =>
			{
				services.GetInstallerServicesProvider().GetService();
				return CreateInstallationAsync(parseResult, console);
			});
		}

		/// <summary>
		/// The new modifier hides the inherited Options member, so within this class Options means
		/// this option set, while AddOption still fills the command's own list.
		/// </summary>
		private new CreateInstallationOptions Options { get; } = new();

		/// <summary>The add-ons of the list that the repositories hold for the product, the newest version of each when <paramref name="newest"/> is set.</summary>
		private IEnumerable<PackageArtifact> GetDownloadableAddOns(string? addOns, ProductId? productId, bool newest) =>
			_services.GetInstallationFactory().GetDownloadableAddOns(addOns.ListAddOnPackageIds(), productId, newest);

		private sealed class CreateInstallationOptions
		{
			/// <summary>
			/// IsRequired makes parsing fail when the target directory is not given.
			/// </summary>
			public Option<string> TargetDirectoryMandatoryOption { get; } = new(Constants.TargetDirectoryOption, Resources.TargetDirectoryCreated) { IsRequired = true };
			/// <summary>
			/// The description template receives a hint that names the expected form of a product
			/// id.
			/// </summary>
			public Option<string?> ProductIdOption { get; } = new(Constants.ProductIdOption, string.Format(Resources.ProductIdOptionDescription, "setup version, e.g. 3.5.19.0.0"));
			public Option<string?> DestinationFolderOption { get; } = new(Constants.DestinationFolderOption, Resources.DestinationFolderOptionDescription);
			public Option<string?> InstallationNameOption { get; } = new(Constants.InstallationNameOption, Resources.InstallationNameOptionDescription);
			public Option<string?> AddOnsOption { get; } = new(Constants.AddOnIdOption, Resources.AddOnIdOptionDescription);
			public Option<bool> InstallAddOnsOption { get; } = new(Constants.InstallAddOnsOption, Resources.InstallAddOnSwitchDescription);
			public Option<bool> AdvancedOption { get; } = new(Constants.AdvancedOption, "Install the add-ons also into an installation that is created now.");
			public Option<string?> AdditionalFolderOption { get; } = new(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription);
			public Option<bool> NoAdditionalFolderOption { get; } = new(Constants.NoAdditionalFolderOption, Resources.NoAdditionalFolderOptionDescription);
			public Option<FileInfo?> SourceFileOption { get; } = new(Constants.SourceFileOption, Resources.SetupSourceFileOptionDescription);
			public Option<string?> PluginsOption { get; } = new(Constants.PluginsOption, Resources.PluginsOptionDescription);
			public Option<string?> TypesOption { get; } = new(Constants.TypesOption, Resources.TypesOptionDescription);
			public Option<bool> SkipCertValidationOption { get; } = new(Constants.SkipCertValidationOption, Resources.SkipCertValidationOptionDescription);
			public Option<bool> SkipMinimalOption { get; } = new(Constants.SkipMinimalOption, "Write the deployment data of the installation.");

			/// <summary>
			/// Each read builds a new array. The options are added to the command in this order,
			/// and an option property takes effect only if it is listed here.
			/// </summary>
			public IEnumerable<Option> All => new Option[]
			{
				TargetDirectoryMandatoryOption, ProductIdOption, DestinationFolderOption, InstallationNameOption, AddOnsOption, InstallAddOnsOption, AdvancedOption,
				AdditionalFolderOption, NoAdditionalFolderOption, SourceFileOption, PluginsOption, TypesOption, SkipCertValidationOption, SkipMinimalOption
			};
		}
	}
}
