using System;
using System.CommandLine;
using System.CommandLine.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using Deployment.Repository;
using Microsoft.Extensions.DependencyInjection;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

public sealed class UpdateCommand : Command
{
  public UpdateCommand() : base(Constants.UpdateSwitch, Resources.Updating)
  {
    AddOption(new Option<string>(Constants.ThumbprintOption, Resources.ThumbprintOptionDescription));
    AddOption(new Option<bool>(Constants.SkipCertValidationOption, Resources.SkipCertValidationOptionDescription));
    AddOption(new Option<bool>(Constants.InteractiveOption, Resources.InteractiveOptionDescription));
    Handler = CommandHandler.Create(Update);
  }

  /// <summary>
  /// Updates the package repository.
  /// </summary>
  /// <param name="thumbprint">The thumbprint of the servers certificate to be accepted as valid.</param>
  /// <param name="skipCertValidation">Skips the certificate validation.</param>
  /// <param name="interactive">If set to true then a dialog is shown that requires user input.</param>
  public async Task<int> Update(string thumbprint, bool skipCertValidation, bool interactive, IConsole console)
  {
    var progress = console.RepositoryProgress();
    // Zero is passed as the second argument, unlike the 8 long-process lines used for discovery.
    var newDownloadedVersions = await ServiceContainer.ServiceProvider.GetService<IInstallationProvider>()!
      .Update(progress, 0, thumbprint, skipCertValidation, interactive);

    // Only a notice is printed here; no scan is started in this method, and the exit code is
    // Success either way.
    if (newDownloadedVersions)
    {
      console.Out.WriteLine("\nScanning for new added versions...");
    }

    return ReturnValues.Success;
  }
}
