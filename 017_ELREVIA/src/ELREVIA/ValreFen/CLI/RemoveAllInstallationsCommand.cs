using System.CommandLine;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class RemoveAllInstallationsCommand : Command
{
  public RemoveAllInstallationsCommand() : base(Constants.RemoveAllInstallationsSwitch, Resources.RemoveAllInstallationsSwitchDescription)
  {
    AddOption(new Option<bool>(Constants.InteractiveOption, Resources.InteractiveOptionDescription));
    Handler = CommandHandler.Create(RemoveAllInstallationsAsync);
  }

  /// <summary>
  /// Removes all installations from the configured target.
  /// </summary>
  /// <param name="interactive">If set to true then a dialog is shown that requires user input.</param>
  public async Task<int> RemoveAllInstallationsAsync(bool interactive, IConsole console)
  {
    var installationTarget = ServiceContainer.ServiceProvider.GetService<IInstallationTarget>();
    // Removal stops at the first installation that fails, so later ones are left in place.
    foreach (var installation in installationTarget!.GetInstallations())
      if (!await installation.RemoveInstallation(interactive))
      {
        return ReturnValues.Failed;
      }

    return ReturnValues.Success;
  }
}
