using System;
using System.CommandLine;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

/// <summary>
/// Installs an add-on from a local package file instead of the repository.
/// </summary>
public sealed class InstallAddOnFromFileCommand : Command
{
  public InstallAddOnFromFileCommand() : base(Constants.InstallAddOnFromFileSwitch, Resources.InstallAddOnFromFileSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<FileInfo>(Constants.SourceFileOption, Resources.AddOnSourceFileOptionDescription) { IsRequired = true });
    AddOption(new Option<bool>(Constants.InteractiveOption, Resources.InteractiveOptionDescription));
    Handler = CommandHandler.Create(InstallAddOnFromFileAsync);
  }

  /// <summary>
  /// Install an Add-On from an *.aar file to an existing installation.
  /// </summary>
  /// <param name="location">The installation location. If it is not provided then the command tries to find an installation.</param>
  /// <param name="interactive">If set to true then a dialog is shown that requires user input.</param>
  public async Task<int> InstallAddOnFromFileAsync(DirectoryInfo location, FileInfo sourceFile, bool interactive, IConsole console)
  {
    var installation = Common.GetInstallation(ServiceContainer.ServiceProvider.GetService<IInstallationTarget>(), location, console);

    // The exit code follows the boolean result of the installation.
    if (await installation.InstallPackageFromFile(sourceFile, interactive))
      return ReturnValues.Success;

    return ReturnValues.Failed;
  }
}
