using System;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Installation;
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
      var found = true;
      // found is set false per missing package, so the loop also ends when no matching compatible
      // package version is offered.
      for (var i = 0; found && i < action.Packages.Count; ++i)
      {
         var p = action.Packages[i];
         // Packages already installed are skipped, whatever their version.
         if (action.TargetInstallation.InstalledComponents.Any(x => p.ProductFamilyId == x.ProductFamilyId && p.ProductId == x.ProductId))
            continue;
         found = false;
         var installationDisplayData = new InstallationDisplayDataViewModel(action.TargetInstallation);
         foreach (var package in action.TargetInstallation.ApplicableApCategories.Where(c => c?.Packages is not null).SelectMany(c => c!.Packages!).Where(x =>
            (x.PackageInfo!.ProductFamilyId == p.ProductFamilyId && x.PackageInfo!.ProductId == p.ProductId) && action.Plugin.IsCompatibleWithDataContext(x)))
            if (Deployment.Common.SysVersion.Parse(package.PackageInfo.SysVersion) == Deployment.Common.SysVersion.Parse(p.SysVersion))
            {
               found = true; 
               break;
            }

         EventHandler<PackageInstalledMessage>? clearBoolOnInstallaion = null;
         // While installing, found tracks a matching installation event whose version is lower
         // than the requested one; the handler detaches itself on such a match.
         clearBoolOnInstallaion = (a, msg) =>
         {
            if (found = (msg.PackageInfo?.ProductFamilyId == p.ProductFamilyId && msg.PackageInfo!.ProductId == p.ProductId && (Deployment.Common.SysVersion.Parse(p.SysVersion).GreaterThan(Deployment.Common.SysVersion.Parse(msg.PackageInfo.SysVersion)))))
               action.TargetInstallation.PackageInstalled -= clearBoolOnInstallaion;
         };
         action.TargetInstallation.PackageInstalled += clearBoolOnInstallaion;
         var result = await _messenger.SendPackageInstallationMessageAsync(installationDisplayData, p.ProductFamilyId, p.ProductId, p.SysVersion, true, cancellationToken: observable.TokenSource.Token);
         // Detached again in case no matching event arrived.
         action.TargetInstallation.PackageInstalled -= clearBoolOnInstallaion;
         if (result != true)
            return Fail(observable, $"Package {p.ProductFamilyId}.{p.ProductId} was not installed");
      }
      return true;
   }
}
