using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class InstallPackagesActionRunner : InstallationActionRunnerBase<InstallPackagesAction>
{
   protected override string TaskName => "Pakete Installieren";
   /// <summary>
   /// Installs each requested package missing from the installation and stops at the first one that
   /// fails.
   /// </summary>
   protected override async Task<bool> RunInternal(InstallPackagesAction action, ObservableTask observable)
   {
      if (action.TargetInstallation is null)
         return Fail(observable, "No TargetInstallation specified to install packages");
      for (var i = 0; i < action.Packages.Count; ++i)
      {
         var p = action.Packages[i];
         // Packages already installed in the requested version or a newer one are skipped.
         if (action.TargetInstallation.Packages.Any(x => p.ProductFamilyId == x.ProductFamilyId && p.ProductId == x.ProductId && x.Version >= p.Version))
            continue;
         // A package file is installed as it is; otherwise the newest version from the requested one on comes from the package's channel.
         var result = p.FilePath is { } file
            ? await action.TargetInstallation.InstallPackageFromFile(new FileInfo(file), false)
            : await action.TargetInstallation.InstallPackages(p.Key.ToString(), p.SysVersion, false, p.Source ?? action.TargetInstallation.Channel ?? PackageRepository.OnlineChannel);
         if (result != true)
            return Fail(observable, $"Package {p.ProductFamilyId}.{p.ProductId} was not installed");
      }
      return true;
   }
}
