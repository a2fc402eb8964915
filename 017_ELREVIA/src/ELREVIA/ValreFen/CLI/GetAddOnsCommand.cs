using System.CommandLine;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValreFen.CLI.Data;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class GetAddOnsCommand : Command
{
  public GetAddOnsCommand() : base(Constants.GetAddOnsSwitch, Resources.GetAddOnsSwitchDescription)
  {
    AddOption(new Option<DirectoryInfo>(Constants.AdditionalFolderOption, Resources.AdditionalFolderOptionDescription));
    AddOption(new Option<FileInfo>(Constants.OutputFileOption, Resources.OutputFileOptionDescription));
    Handler = CommandHandler.Create(GetAddOnsAsync);
  }

  /// <summary>
  /// Get all installed ADDONS.
  /// </summary>
  /// <param name="location">The installation location (installation ID). If it is not provided, the command tries to find installations.</param>
  /// <param name="outputfile">The output file path</param>
  public async Task<int> GetAddOnsAsync(DirectoryInfo location, FileInfo outputfile, IConsole console)
  {
    var installation = Common.GetInstallation(ServiceContainer.ServiceProvider.GetService<IInstallationTarget>(), location, console);
    // Versions are written as strings so the JSON output does not depend on how the version type
    // serializes.
    var addOns = installation.PackageLock.Packages.Select(a => new AddOnData()
    {
      Id = a.Id,
      Version = a.Version.ToString()
    });

    // The string overload of WriteOutput is used, so the JSON is not serialized a second time.
    await Common.WriteOutput(JsonConvert.SerializeObject(addOns), outputfile, console);
    return ReturnValues.Success;
  }
}
