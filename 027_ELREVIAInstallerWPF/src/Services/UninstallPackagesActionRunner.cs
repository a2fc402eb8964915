using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Installation;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class UninstallPackagesActionRunner : InstallationActionRunnerBase<UninstallPackagesAction>
{
   protected override string TaskName => "Pakete deinstallieren";
   protected override async Task<bool> RunInternal(UninstallPackagesAction action, ObservableTask observable)
   {
      // An empty list succeeds without needing a target installation.
      if (action.Packages.Count == 0)
         return true;
      // A null target installation counts as success.
      if (action.TargetInstallation is not null)
      {
         for (var i = 0; i < action.Packages.Count; ++i)
         {
            var id = action.Packages[i];
            var addon = action.TargetInstallation.FindAddOn(a => a.ProductFamilyId == id.ProductFamilyId && a.ProductId == id.ProductId);
            if (addon is not null)
            {
               var installationPackages = action.TargetInstallation.FindAllProductInPackage(id.ProductFamilyId, id.ProductId);
               // Uninstalls only when a compatible package of the product is among the installed
               // components.
               if (installationPackages.Any(p => action.TargetInstallation.InstalledComponents.Any(c => c.ProductFamilyId == p.ProductFamilyId && c.ProductId == p.ProductId) && action.Plugin.IsCompatibleWithDataContext(new AddonDisplayDataViewModel() { PackageInfo = p, CurrentPackage = new() { PackageInfo = p } })))
               {
                  // A failed uninstall stops the remaining packages without a failure message.
                  if (!await _messenger.SendPackageUninstallationMessageAsync(new InstallationDisplayDataViewModel(action.TargetInstallation), id.ProductFamilyId, id.ProductId, id.SysVersion, true))
                     return false;
               }
            }
         }
      }
      return true;
   }
}
