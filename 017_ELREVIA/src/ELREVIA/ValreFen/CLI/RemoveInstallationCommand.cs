using System.CommandLine;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

/// <summary>
/// Removes a single installation, either the given one or one found automatically.
/// </summary>
public sealed class RemoveInstallationCommand : Command
{
  public RemoveInstallationCommand() : base(Constants.RemoveInstallationSwitch, Resources.RemoveInstallationSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<bool>(Constants.InteractiveOption, Resources.InteractiveOptionDescription));
    Handler = CommandHandler.Create(RemoveInstallationAsync);
  }

  /// <summary>
  /// Removes a existing installation from the configured target.
  /// </summary>
  /// <param name="location">The installation location. If it is not provided then the command tries to find an installation.</param>
  /// <param name="interactive">If set to true then a dialog is shown that requires user input.</param>
  public async Task<int> RemoveInstallationAsync(DirectoryInfo location, bool interactive, IConsole console)
  {
    var installationTarget = ServiceContainer.ServiceProvider.GetService<IInstallationTarget>();
    var installation = Common.GetInstallation(installationTarget, location, console);
    // The exit code follows the boolean result of RemoveInstallation.
    if (await installation.RemoveInstallation(interactive))
      return ReturnValues.Success;

    return ReturnValues.Failed;
  }
}
