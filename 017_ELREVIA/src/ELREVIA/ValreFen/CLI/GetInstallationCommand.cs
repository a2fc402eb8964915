using System.CommandLine;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class GetInstallationCommand : Command
{
  public GetInstallationCommand() : base(Constants.GetInstallationSwitch, Resources.GetInstallationSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<FileInfo>(Constants.OutputFileOption, Resources.OutputFileOptionDescription));
    Handler = CommandHandler.Create(GetInstallation);
  }

  /// <summary>
  /// Get details for one installation
  /// </summary>
  /// <param name="location">The installation location (installation ID). If it is not provided then the command tries to find an installation.</param>
  /// <param name="outputfile">The output file path</param>
  public async Task<int> GetInstallation(DirectoryInfo location, FileInfo outputfile, IConsole console)
  {
    // When location is null, Common.GetInstallation asks the target to find an installation
    // instead of opening a specific directory.
    var installationTarget = ServiceContainer.ServiceProvider.GetService<IInstallationTarget>();
    var installation = Common.GetInstallation(installationTarget, location, console);

    // This goes through the generic WriteOutput, which serializes the result with the container's
    // JSON settings.
    await Common.WriteOutput(installation.GetInstallationInformation(), outputfile, console);
    return ReturnValues.Success;
  }
}
