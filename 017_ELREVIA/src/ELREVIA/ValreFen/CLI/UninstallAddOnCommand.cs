using System;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

using Deployment.Repository.Package;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class UninstallAddOnCommand : Command
{
  public UninstallAddOnCommand() : base(Constants.UninstallAddOnSwitch, Resources.UninstallAddOnSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<string>(Constants.AddOnIdOption, Resources.AddOnIdOptionDescription) { IsRequired = true });
    AddOption(new Option<bool>(Constants.InteractiveOption, Resources.InteractiveOptionDescription));
    Handler = CommandHandler.Create(UninstallAddOnAsync);
  }

  /// <summary>
  /// Uninstall an Add-On from an existing installation.
  /// </summary>
  /// <param name="location">The installation location. If it is not provided then the command tries to find an installation.</param>
  /// <param name="id">The id in the form "ID/VERSION" "ID" || "ID/MIN_VERSION/MAX_VERSION".</param>
  /// <param name="interactive">If set to true then a dialog is shown that requires user input.</param>
  public async Task<int> UninstallAddOnAsync(DirectoryInfo location, string id, bool interactive, IConsole console)
  {
    var installation = Common.GetInstallation(ServiceContainer.ServiceProvider.GetService<IInstallationTarget>(), location, console);
    var packageKey = Common.ParsePackageKey(id);
    // Installed entries are turned into "ID/VERSION" strings, and the first one whose version
    // satisfies the parsed version is uninstalled.
    var addOnId = installation.PackageLock.Packages
        .Where(a => a.Id == packageKey.ToString())
        .Select(a => a.Id + "/" + a.Version.ToString())
        .FirstOrDefault(a => packageKey.Version.Satisfies(a!.Split('/')[1]));

    // When no installed add-on matches, the command fails without calling uninstall.
    if (addOnId != null && await installation.UninstallPackages(addOnId, interactive))
      return ReturnValues.Success;

    return ReturnValues.Failed;
  }
}
