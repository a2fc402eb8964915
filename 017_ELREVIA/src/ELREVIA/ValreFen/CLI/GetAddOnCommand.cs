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

public sealed class GetAddOnCommand : Command
{
  public GetAddOnCommand() : base(Constants.GetAddOnSwitch, Resources.GetAddOnSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<string>(Constants.AddOnIdOption, Resources.AddOnIdOptionDescription) { IsRequired = true });
    AddOption(new Option<FileInfo>(Constants.OutputFileOption, Resources.OutputFileOptionDescription));
    Handler = CommandHandler.Create(GetAddOnAsync);
  }

  /// <summary>
  /// Get an installed ADDON.
  /// </summary>
  /// <param name="location">The installation location (installation ID). If it is not provided, the command tries to find installations.</param>
  /// <param name="id">The id in the form "ID/VERSION" "ID" || "ID/MIN_VERSION/MAX_VERSION".</param>
  /// <param name="outputfile">The output file path</param>
  public async Task<int> GetAddOnAsync(DirectoryInfo location, string id, FileInfo outputfile, IConsole console)
  {
    var installation = Common.GetInstallation(ServiceContainer.ServiceProvider.GetService<IInstallationTarget>(), location, console);
    var packageKey = Common.ParsePackageKey(id);
    // The filter requires an exact version match, so MaxBy only picks among duplicates of that one
    // version; an id without a version matches only the minimum version.
    var addOn = installation.PackageLock.Packages
        .Where(a => a.Id == packageKey!.ToString() && a.Version == packageKey!.Version)
        .MaxBy(a => a.Version);

    // When nothing matches, an empty string is written rather than failing.
    await Common.WriteOutput(addOn?.SerializedArtifactId ?? "", outputfile, console);
    return ReturnValues.Success;
  }
}
