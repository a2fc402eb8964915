/*
 * Resolves search criteria and a channel, then opens the package repository for them. For each
 * package matching each criterion, it collects add-on information and writes the whole list as
 * JSON to the output file. Nothing is deduplicated: a package matched by two criteria is reported
 * twice.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Deployment.Repository.Package;
using Deployment.Search.Package.SearchCriteria;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class DiscoverAddOnsCommand : Command
{
  public DiscoverAddOnsCommand() : base(Constants.DiscoverAddOnsSwitch, Resources.DiscoverAddOnsSwitchDescription)
  {
    AddOption(new Option<string>(Constants.SearchCriteriaOption, Resources.SearchCriteriaOptionDescription));
    AddOption(new Option<FileInfo>(Constants.SearchCriteriaFileOption, Resources.SearchCriteriaFileOptionDescription));
    AddOption(new Option<string>(Constants.ChannelOption, Resources.ChannelOptionDescription));
    AddOption(new Option<FileInfo>(Constants.ChannelFileOption, Resources.ChannelFileOptionDescription));
    AddOption(new Option<FileInfo>(Constants.OutputFileOption, Resources.OutputFileOptionDescription));
    AddOption(new Option<bool>(Constants.CompleteOption, Resources.CompleteOptionDescription));
    // CommandHandler.Create binds the options above to DiscoverAddOnsAsync's parameters by name.
    Handler = CommandHandler.Create(DiscoverAddOnsAsync);
  }

  /// <summary>
  /// Get ADDONS from repository.
  /// </summary>
  /// <param name="outputfile">The output file path</param>
  public async Task<int> DiscoverAddOnsAsync(string searchCriteria, FileInfo searchCriteriaFile, string channel, FileInfo channelFile, FileInfo outputfile, bool complete, IConsole console)
  {
    // A channel file wins over the inline value, and when neither is given the online channel is
    // used.
    channel = await Common.ParseChannel(channel, channelFile, console) ?? PackageRepository.OnlineChannel;
    var addOnInformation = new List<IAddOnInformation>();

    // The repository is opened with the inline searchCriteria string, not the contents of a
    // criteria file, together with the resolved channel.
    var packageRepository = ServiceContainer.ServiceProvider.GetService<IInstallationProvider>()
      .GetOrCreate(searchCriteria, channel, console.RepositoryProgress(), longProcessLines: 8u).PackageRepository;

    // determine the newest version of all repository package keys.
    foreach (var criteria in await Common.ParseSearchCriteria(searchCriteria, searchCriteriaFile, packageRepository.ArtifactHandler, console))
    {
      // Each match is a tuple whose first item is the package key passed on below.
      var matchingPackageKeys = packageRepository.GetPackages(criteria);
      foreach (var packageKey in matchingPackageKeys)
      {
        // The complete flag is forwarded unchanged to the information provider.
        var addOn = await ServiceContainer.ServiceProvider.GetService<IAddOnInformationProvider>()!
            .GetInformation(packageKey.Item1, channel, complete);
        addOnInformation.Add(addOn);
      }
    }
    // The list is serialized here with default Json.NET settings, so the string overload writes it
    // as is instead of applying the shared serializer settings.
    await Common.WriteOutput(JsonConvert.SerializeObject(addOnInformation), outputfile, console);
    return ReturnValues.Success;
    }
}
