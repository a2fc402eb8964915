/*
 * Removes the action's target installation through InstallationManagerFactory and returns that
 * call's result; a null action fails with a message instead.
 */
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class RemoveInstallationActionRunner : InstallationActionRunnerBase<RemoveInstallationAction>
{
   protected override string TaskName => "Installation Entfernen";
   protected override async Task<bool> RunInternal(RemoveInstallationAction action, ObservableTask observable)
   {
      if (action is null)
      {
         return Fail(observable, "Invalid Action.");
      }

      // GetRequiredService throws if the factory is not registered, rather than returning null.
      return await App.Services.GetRequiredService<InstallationManagerFactory>().RemoveInstallation(action.TargetInstallation);
   }
}
