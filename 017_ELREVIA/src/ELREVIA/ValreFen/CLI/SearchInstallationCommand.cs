using System.CommandLine;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class SearchInstallationCommand : Command
{
  public SearchInstallationCommand() : base(Constants.SearchInstallationSwitch, Resources.SearchInstallationSwitchDescription)
  {
    AddOption(new Option<string>(Constants.TypesOption, Resources.TypesOptionDescription));
    AddOption(new Option<FileInfo>(Constants.TypeFileOption, Resources.TypeFileOptionDescription));
    AddOption(new Option<string>(Constants.PluginsOption, Resources.PluginsOptionDescription));
    AddOption(new Option<FileInfo>(Constants.PluginFileOption, Resources.PluginFileOptionDescription));
    AddOption(new Option<FileInfo>(Constants.OutputFileOption, Resources.OutputFileOptionDescription));
    Handler = CommandHandler.Create(SearchInstallationAsync);
  }

  /// <summary>
  /// Get installation path matching the parameters.
  /// </summary>
  /// <param name="types">A list of GuIds in the form 00000000-0000-0000-0000-000000000000 separated by a comma.</param>
  /// <param name="plugins">A list of GuIds in the form 00000000-0000-0000-0000-000000000000 separated by a comma.</param>
  /// <param name="outputfile">The output file path</param>
  public async Task<int> SearchInstallationAsync(string types, FileInfo typeFile, string plugins, FileInfo pluginFile, FileInfo outputfile, IConsole console)
  {
    // Types are read as GUIDs only: anything after '=' is dropped.
    IEnumerable<GuidAndVersion> parsedTypes = await Common.ParseTypes(types, typeFile, console);
    // Plugins must be in the form GUID=VERSION; a line without '=' throws an index exception.
    IEnumerable<GuidAndVersion> parsedPlugins = await Common.ParsePlugins(plugins, pluginFile, console);
    
    var installationTarget = ServiceContainer.ServiceProvider.GetService<IInstallationTarget>();

    // The search result goes through the generic WriteOutput, which serializes it with the
    // container's settings.
    await Common.WriteOutput(installationTarget.SearchInstallation(parsedTypes, parsedPlugins), outputfile, console);
    return ReturnValues.Success;
  }
}
