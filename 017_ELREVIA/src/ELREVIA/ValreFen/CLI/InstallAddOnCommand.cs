using System.CommandLine;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

using Deployment.Repository.Package;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class InstallAddOnCommand : Command
{
  public InstallAddOnCommand() : base(Constants.InstallAddOnSwitch, Resources.InstallAddOnSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<string>(Constants.AddOnIdOption, Resources.AddOnIdOptionDescription) { IsRequired = true });
    AddOption(new Option<string>(Constants.AddOnVersionOption, Resources.AddOnVersionOptionDescription));
    AddOption(new Option<string>(Constants.ChannelOption, Resources.ChannelOptionDescription));
    AddOption(new Option<FileInfo>(Constants.ChannelFileOption, Resources.ChannelFileOptionDescription));
    AddOption(new Option<bool>(Constants.InteractiveOption, Resources.InteractiveOptionDescription));
    Handler = CommandHandler.Create(InstallAddOnAsync);
  }

  /// <summary>
  /// Install an Add-On to an existing installation.
  /// </summary>
  /// <param name="location">The installation location. If it is not provided then the command tries to find an installation.</param>
  /// <param name="version">The exact version that is installed. For example: "1.2.3". If it is not provided then only the ID is taken into account which can lead to a downgrade.</param>
  /// <param name="channel">(new line separated) resource stream containing informations about newly added packages.</param>
  /// <param name="interactive">If set to true then a dialog is shown that requires user input.</param>
  public async Task<int> InstallAddOnAsync(DirectoryInfo location, string id, string version, string channel, FileInfo channelFile, bool interactive, IConsole console)
  {
    channel = await Common.ParseChannel(channel, channelFile, console) ?? PackageRepository.OnlineChannel;
    var installation = Common.GetInstallation(ServiceContainer.ServiceProvider.GetService<IInstallationTarget>(), location, console);
    var packageKey = Common.ParsePackageKey(id);
    // Without a version, the version in the id is used. With one, only that exact version is
    // used, as the range "version - version", e.g. "A/1.0" with "2.0" gives "2.0 - 2.0".
    version = version == null || version == string.Empty ? packageKey!.Version.ToString() : version + " - " + version;
    // The return value of InstallPackages decides the exit code; an exception is not turned into
    // Failed here.
    if (await installation.InstallPackages(packageKey!.ToString(), version, interactive, channel))
      return ReturnValues.Success;

    return ReturnValues.Failed;
  }
}
