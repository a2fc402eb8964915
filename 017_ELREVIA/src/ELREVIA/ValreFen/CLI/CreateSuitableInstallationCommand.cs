/*
 * Resolves every registered installation target provider and flattens all their targets into one
 * sequence. It then orders them by installer version and creates an installation with the newest
 * one. The exit code is Failed when no target exists and Success once creation has finished.
 */
using System;
using System.CommandLine;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class CreateSuitableInstallationCommand : Command
{
  public CreateSuitableInstallationCommand() : base(Constants.CreateSuitableInstallationSwitch, Resources.CreateSuitableInstallationSwitchDescription)
  {
    // This command defines no options, so the handler receives only the parse result and the
    // console.
    Handler = CommandHandler.Create(CreateSuitableInstallationAsync);
  }

  /// <summary>Create a suitable installation.</summary>
  public async Task<int> CreateSuitableInstallationAsync(ParseResult parseResult, IConsole console)
  {
    //Get all installation targets.
    var allTargets = ServiceContainer.ServiceProvider.GetServices<IInstallationTargetProvider>().Select(p => p.Targets).SelectMany(items => items);

    // Sort them by their version
    var sortedTargets = allTargets.OrderByDescending(t => t.InstallerVersion);

    // take the highest version.
    var mostRecentTarget = sortedTargets.FirstOrDefault();
    // FirstOrDefault yields null only when no provider offers any target.
    if (mostRecentTarget == null)
    {
      console.Error.WriteLine("No installation target is available.");
      return ReturnValues.Failed;
    }

    // start the installation target
    console.Out.Write("Create suitable installation for version " + mostRecentTarget.InstallerVersion + " ... ");
    // "Done." is printed only after creation completes; an exception here skips it and the Success
    // return.
    await mostRecentTarget.CreateInstallationAsync();
    console.Out.WriteLine("Done.");
    return ReturnValues.Success;
  }
}
