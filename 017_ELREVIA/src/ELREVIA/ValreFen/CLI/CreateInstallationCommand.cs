/*
 * Builds and runs a create-installation request from the parsed command line. Options are read
 * into search criteria, per-provider download settings are saved, and an offline repository rooted
 * at the target directory is built along with install services configured from the same options.
 * Start options are then fetched, unless a source file is given. The installation is created, and
 * add-ons and deployment data are added when their options are set. Deployment errors and other
 * exceptions are printed to the console and turn into exit code -1.
 */
namespace ELREVIA.ValreFen.CLI
{
	using System;
	using System.CommandLine;
	using System.CommandLine.Parsing;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;
	using ValreFen.CLI;
	using Deployment.Repository;
	using Deployment.Repository.IO;
	using Deployment.Repository.Package;
	using Deployment.Repository.Package.Download;
	using Deployment.Repository.Setup;
	using ELREVIA.Installer;
	using ELREVIA.Installer.Customization;
	using ELREVIA.Installer.Infastructure;
	using ELREVIA.Installer.Infastructure.Errors;
	using ELREVIA.Installer.Models;
	using ELREVIA.Installer.Services;
	using Microsoft.Extensions.DependencyInjection;

	/// <summary>
	/// Command for creating an installation with the setup package, add-ons and additional folder.
	/// </summary>
	/// <seealso cref="Command"/>
	public sealed partial class CreateInstallationCommand : Command
	{
		/// <summary>
		/// Method containing the logic for the create installation command.
		/// </summary>
		/// <param name="parseResult">CommandLine parse result.</param>
		/// <param name="console">Console where the output is displayed.</param>
		/// <returns>Command exit code.</returns>
		public async Task<int> CreateInstallationAsync(ParseResult parseResult, IConsole console)
		{
			// These criteria hold the destination folder and product id, but in add-on mode below
			// they are replaced by a new object that carries only add-on ids.
			var criteria = new SearchCriteria
			{
				DestinationFolder = parseResult.GetValueForOption(Options.DestinationFolderOption),
				ProductId = parseResult.GetValueForOption(Options.ProductIdOption)
			};

			if (parseResult.HasOption(Options.NoAdditionalFolderOption))
			{
				criteria.KindOfInstallation = CreateNewAdditionalFolder;
			}

			var targetDirectory = parseResult.GetValueForOption(Options.TargetDirectoryMandatoryOption);

			var addOnPackageIds = parseResult.GetValueForOption(Options.AddOnsOption);

			var installationName = parseResult.GetValueForOption(Options.InstallationNameOption);

			var skipCertValidation = parseResult.HasOption(Options.SkipCertValidationOption);
			// Saves HTTPS and TLS 1.2 settings for every provider that has both a settings folder
			// and a settings file, before the repository and services here are created.
			var customizer = new CliCustomizer();

			customizer.ApplyCustomization();

			var repository = OfflineRepositoryReader.DefaultRepository(DownloadHelpers.NugetCacheFolder);

			repository.RootFolder = targetDirectory;

			// The ??= assignments keep an Http service or Manager already present in the options
			// and create one only when it is null, so the later lines can dereference Manager.
			var services = PackageInstallServices.DefaultServices(repository, opt =>
			{
				opt.Logger = new CliLogger(false);
				opt.ShowPrompt = console.PromptYesNo;

				// Both arguments are ignored, so any file request made during installation gets
				// the source file option's value, which may be null.
				opt.OpenFileDialog = (_, __) => parseResult.GetValueForOption(Options.SourceFileOption);

				opt.Http ??= DownloadHelpers.HttpService(opt.Logger);

				opt.Manager ??= DownloadHelpers.PackageManager(repository, opt.Citation, opt.Logger);

				// The certificate skip flag is applied to both the package download and the
				// content download.
				opt.Manager.Download.SkipServerValidation = skipCertValidation;

				opt.Manager.ContentDownload.SkipServerValidation = skipCertValidation;

				var configurator = opt.Manager.Download as IConfiguredDownload;

				if (parseResult.HasOption(Options.AdditionalFolderOption))
				{
					configurator.AdditionalDestination = parseResult.GetValueForOption(Options.AdditionalFolderOption);
				}

				// Plugins and Types are set to null when their options are absent, replacing any
				// value the defaults put there.
				if (parseResult.HasOption(Options.PluginsOption))
				{
					opt.Plugins = PackageManager.S.DeserializePlugins(parseResult.GetValueForOption(Options.PluginsOption));
				}
				else
				{
					opt.Plugins = null;
				}

				if (parseResult.HasOption(Options.TypesOption))
				{
					opt.Types = PackageManager.S.DeserializePlugins(parseResult.GetValueForOption(Options.TypesOption));
				}
				else
				{
					opt.Types = null;
				}
			});

			// Without an explicit name, the target directory is split into its parts: for example,
			// "C:\Inst\Prod1" gives the name "Prod1" and the destination folder "C:\Inst".
			if (!parseResult.HasOption(Options.InstallationNameOption))
			{
				installationName = Path.GetFileName(targetDirectory);
				criteria.DestinationFolder = Path.GetDirectoryName(targetDirectory);
			}

			// An existing installation is matched by an exact, case-sensitive name, and the result
			// is null when none matches.
			var targetInstallation = services.InstallationManager.Installations().FirstOrDefault(i => i.InstallationName == installationName);

			// Add-on mode applies when add-ons are requested or no product id is given, unless the
			// advanced option is set, and it requires the named installation to exist already.
			if ((parseResult.HasOption(Options.InstallAddOnsOption) || !parseResult.HasOption(Options.ProductIdOption))
					&& !parseResult.HasOption(Options.AdvancedOption))
			{
				if (targetInstallation is null)
				{
					throw new DeploymentException(Deployment.Repository.Error.InstallationDirectoryDoesNotExist, null);
				}
				else
				{
					criteria = new SearchCriteria
					{
						AddOnIds = GetDownloadableAddOns(addOnPackageIds, targetInstallation?.Setup.ProductId, true).Select(a => a.Id)
					};
				}
			}

			// The installation path is set on whichever criteria object is now in use, so it is
			// kept in add-on mode too.
			criteria.InstallationPath = Path.GetDirectoryName(targetDirectory);

			try
			{
				var isValid = true;

				// Start options are downloaded and checked only without a source file; with a
				// source file, isValid stays true.
				if (!parseResult.HasOption(Options.SourceFileOption))
				{
					console.Out.WriteLine(string.Format(Strings.DownloadingUpdate, criteria.ProductId, addOnPackageIds.ListAddOnPackageIds()));

					isValid = await PackageInstallationService.AddStartOptions(new FileInfo(targetDirectory), repository, console.Out, criteria, true);
				}

				if (isValid)
				{
					InstallationInfo installInfo;

					installInfo = await PackageInstallationService.CreateInstallationAsync(
						repository,
						targetDirectory,
						installationName,
						criteria,
						parseResult.HasOption(Options.SourceFileOption) ? parseResult.GetValueForOption(Options.SourceFileOption).FullName : null,
						skipCertValidation,
						console.Out);

					console.Out.WriteLine(string.Format(Strings.InstalllationCreatedInfo, installationName, targetDirectory));

					// From here on, the newly created installation replaces any installation found
					// by name.
					targetInstallation = installInfo.Installation;

					if (parseResult.HasOption(Options.InstallAddOnsOption))
					{
						var pResult = new RepositoryOperationResult();
						// The package list is built once and then drives both the download and the
						// per-package install loop.
						var packageIds = addOnPackageIds.ListAddOnPackageIds().ToList();

						console.Out.WriteLine(string.Format(Strings.DownloadingUpdate, criteria.ProductId, addOnPackageIds.ListAddOnPackageIds()));

						var downloadResult = await DownloadHelpers.InstallPackages(
								repository,
								packageIds,
								targetInstallation.Setup.Destination,
								targetInstallation.Setup.AdditionalDestination,
								console.Out,
								skipCertValidation);

						if (downloadResult)
						{
							console.Out.WriteLine(Strings.Updating);

							// Add-ons are installed in list order, sharing one operation result,
							// and the first failure throws and ends the command with -1.
							foreach (var id in packageIds)
							{
								var result = await AddOnInstaller.FromName(targetInstallation, id.Key.ToString(), id.Version, pResult, services.Logger, false);

								if (!result)
								{
									throw new DeploymentException(Deployment.Repository.Error.InstallationFailed, new[] { id.Key.ToString() });
								}
							}

							console.Out.WriteLine(targetInstallation != null ?
								$"AddOns [{addOnPackageIds.ListAddOnPackageIds()}] successfully installed for installation {targetInstallation.InstallationName}!" :
								$"AddOns [{addOnPackageIds.ListAddOnPackageIds()}] successfully installed!");
						}
						else
						{
							console.Out.WriteLine(string.Format(Strings.DownloadFailed, addOnPackageIds.ListAddOnPackageIds()));
							return ReturnValues.Failed;
						}
					}
				}
				else
				{
					// When no updates are found, the command still goes on to the deployment-data
					// step and can return success.
					console.Out.WriteLine(Strings.NoUpdatesFound);
				}

				if (parseResult.HasOption(Options.SkipMinimalOption))
				{
					if (!await InstallationScriptWriter.CreateDeploymentDataAsync(repository, targetInstallation.InstallationDirectory, true))
					{
						throw new DeploymentException(Deployment.Repository.Error.DeploymentDataCreationFailed, null);
					}
				}
			}
			catch (DeploymentException ex)
			{
				// Deployment errors are shown through their message wrapper, formatted with the
				// exception's arguments.
				console.Out.WriteLine(ex.Wrapper.Message(ex.Arguments));
				return -1;
			}
			catch (Exception ex)
			{
				console.Out.WriteLine(ex.Message);
				return -1;
			}

			return ReturnValues.Success;
		}

		/// <summary>
		/// Creates a new AdditionalFolder.
		/// </summary>
		/// <param name="targetInstallation">The target installation.</param>
		/// <param name="installationName">Name of the installation.</param>
		/// <param name="console">The console.</param>
		/// <returns>0 for success; 1 otherwise.</returns>
		public async Task<int> CreateNewAdditionalFolder(Installation targetInstallation, string installationName, IConsole console)
		{
			// The check fails with the mutually exclusive switches error when the installation has
			// no additional folder set, meaning null or empty, and succeeds otherwise.
			if (string.IsNullOrEmpty(targetInstallation.Setup.AdditionalFolder))
			{
				console.Error.WriteLine(string.Format(Strings.SwitchesMutualExclusiveError, Strings.NoAdditionalFolderOptionDescription, Strings.AdditionalFolderOptionDescription));
				return ReturnValues.Failed;
			}

			return ReturnValues.Success;
		}
	}
}
