/*
 * Installs or removes either the WIN service or the Control service, as chosen by Win, depending
 * on the wanted Value and the Current state, and fails on the first result that did not succeed.
 */
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class SetControlWinServiceActionRunner : InstallationActionRunnerBase<SetControlWinServiceAction>
{
   protected override string TaskName => "Setze Control-Win Service";
   protected override async Task<bool> RunInternal(SetControlWinServiceAction action, ObservableTask observable)
   {
      // Nothing to do when neither service is selected.
      if (action.SetControl == false && action.SetWin == false)
         return true;
      // Removal runs only when going from on to off and passes no installation; Win sets exactly
      // one of the two service flags.
      if (action.Value == false && action.Current == true)
      {
         observable.Name = action.Win == true ? "Entferne WIN-Service" : "Entferne Control-Service";
         using var scope = ObservableTask.CreateScope(observable.Guid);
         var result = await App.Services.GetRequiredService<InstallationManagerFactory>().WinServiceInstall(WinInstall.Remove, null, controlService: !action.Win, winService: action.Win);
         foreach (var x in result)
            if (x.Success != true)
               return Fail(observable, x.Message);
         return true;
      }
      if (action.Value == true)
      {
         observable.Name = action.Win == true ? "Installiere WIN-Service" : "Installiere Control-Service";
         // Installing uses WinInstall.Disabled and the action's target, without a message scope.
         var result = await App.Services.GetRequiredService<InstallationManagerFactory>().WinServiceInstall(WinInstall.Disabled, action.TargetInstallation, controlService: !action.Win, winService: action.Win);
         foreach (var x in result)
            if (x.Success != true)
               return Fail(observable, x.Message);
         return true;
      }

      // Reached when Value is null, or false while Current is not true.
      return true;
   }
}
