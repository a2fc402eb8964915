/*
 * Uninstalls, in order, the add-ons that match each requested product family and product id in the
 * target installation, stopping at the first failed uninstall.
 */
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class UninstallPackagesActionRunner : InstallationActionRunnerBase<UninstallPackagesAction>
{
   protected override string TaskName => "Pakete deinstallieren";
   protected override async Task<bool> RunInternal(UninstallPackagesAction action, ObservableTask observable)
   {
      if (action.Packages.Count == 0)
         return true;
      // With no target nothing is done and the run still succeeds.
      if (action.TargetInstallation is not null)
      {
         for (var i = 0; i < action.Packages.Count; ++i)
         {
            var id = action.Packages[i];
            var addon = action.TargetInstallation.FindAddOn(a => a.ProductFamilyId == id.ProductFamilyId && a.ProductId == id.ProductId);
            // Packages without a matching add-on are skipped; the key passed is
            // "addOnKey/addOnVersion", and a failure returns false without going through Fail, so
            // nothing is shown or logged.
            if (addon is not null && !await action.TargetInstallation.UninstallPackages($"{addon.AddOnKey.Value}/{addon.AddOnVersion.Value}", false))
               return false;
         }
      }
      return true;
   }
}
