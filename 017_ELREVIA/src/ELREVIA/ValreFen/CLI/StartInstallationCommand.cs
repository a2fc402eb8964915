using System.CommandLine;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

/// <summary>
/// Launches the IDE of an installation, passing startArgs through unchanged.
/// </summary>
public sealed class StartInstallationCommand : Command
{
  public StartInstallationCommand() : base(Constants.StartInstallationSwitch, Resources.StartInstallationSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<string>(Constants.StartArgsOption, Resources.StartArgsOptionDescription));
    Handler = CommandHandler.Create(StartInstallationAsync);
  }

  /// <summary>
  /// Start the IDE.
  /// </summary>
  /// <param name="location">The installation location. If it is not provided then the command tries to find an installation.</param>
  /// <param name="startArgs">Arguments for IDE (Use '%PROJECT_FILE%' to referre to the path of the using project file.</param>
  public async Task<int> StartInstallationAsync(DirectoryInfo location, string startArgs, IConsole console)
  {
    var installation = Common.GetInstallation(ServiceContainer.ServiceProvider.GetService<IInstallationTarget>(), location, console);
    // The exit code follows the boolean result of StartInstallation.
    if (await installation.StartInstallation(startArgs))
      return ReturnValues.Success;

    return ReturnValues.Failed;
  }
}
