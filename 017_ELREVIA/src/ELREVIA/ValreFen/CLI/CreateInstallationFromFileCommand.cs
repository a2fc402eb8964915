namespace ELREVIA.ValreFen.CLI
{
	using System;
	using System.CommandLine;
	using System.CommandLine.Parsing;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;
	using global::ValreFen.CLI;
	using Deployment.Repository;
	using Deployment.Repository.Setup;
	using ELREVIA.Installer.Customization;
	using ELREVIA.Installer.Services;
	using ELREVIA.Installer.Utilities;
	using ELREVIA.Installer.Validation;
	using Microsoft.Extensions.DependencyInjection;

	/// <summary>
	/// Command for installing a ELREVIA installation from a setup file.
	/// </summary>
	/// <seealso cref="Command"/>
	public sealed class CreateInstallationFromFileCommand : Command
	{
		public CreateInstallationFromFileCommand() : base(Constants.CreateInstallationFromFileSwitch, Resources.CreateInstallationFromFileDescription)
		{
			AddOption(new Option<FileInfo>(Constants.SourceFileOption, Resources.SetupSourceFileOptionDescription) { IsRequired = true });
			AddOption(new Option<DirectoryInfo>(Constants.DestinationFolderOption, Resources.DestinationFolderOptionDescription));
			AddOption(new Option<bool>(Constants.InteractiveOption, Resources.InteractiveOptionDescription));
			AddOption(new Option<bool>(Constants.NoAdditionalFolderOption, Resources.NoAdditionalFolderOptionDescription));
			Handler = CommandHandler.Create(InstallFromFileAsync);
		}

		/// <summary>
		/// Installs from file.
		/// </summary>
		/// <param name="sourceFile">The source file.</param>
		/// <param name="destinationFolder">The destination folder.</param>
		/// <param name="interactive">if set to <c>true</c> [interactive].</param>
		/// <param name="noadditionalfolder">
		/// if set to <c>true</c> when additional folder should not be used for the installation.
		/// </param>
		/// <param name="console">The console.</param>
		/// <returns>Command exit code.</returns>
		public async Task<int> InstallFromFileAsync(FileInfo sourceFile, DirectoryInfo destinationFolder, bool interactive, bool noadditionalfolder, IConsole console)
		{
			var customizer = new CliCustomizer();

			customizer.ApplyCustomization();

			var services = SetupInstallationService.CreateServices(opt =>
			{
				opt.Logger = new CliLogger();
			});

			services.Prompt.ShowPrompt = console.PromptYesNo;

			if (!interactive)
			{
				// Validation runs only in non-interactive mode. In interactive mode the user picks
				// the path, so an unchecked or null folder can reach the installer.
				var result = InstallationPathValidation.ValidatePath(destinationFolder, services.License.HasShowStopper());

				if (result.Failed)
				{
					console.Error.WriteLine(result.Message);
					return -1;
				}
			}

			// If the destination folder is null, the installation path passed on is null.
			var installationResult = await SetupInstallationService.Install(new SetupInstallationOptions
			{
				InstallationPath = destinationFolder?.FullName,
				NoAdditionalFolder = noadditionalfolder,
				Prompt = (m, e, t) => console.PromptYesNo(m),
			},
			services,
			new Target_TargetDirectory(sourceFile, destinationFolder, interactive && console.IsInputRedirected && console.IsOutputRedirected ? Console.In : null));

			if (installationResult.Failed)
			{
				console.Error.WriteLine($"{installationResult.Exception}");
				// An installation failure returns 1, while a failed path check returns -1.
				return ReturnValues.Failed;
			}

			return ReturnValues.Success;
		}
	}
}
