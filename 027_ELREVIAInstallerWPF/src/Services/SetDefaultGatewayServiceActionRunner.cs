/*
 * Starts or stops the default gateway installation when the wanted Value differs from Current,
 * turning an unsuccessful result into a failure with its message.
 */
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class SetDefaultGatewayServiceActionRunner : InstallationActionRunnerBase<SetDefaultGatewayServiceAction>
{
   protected override string TaskName => "Setze DefaultGateway-Service";
   protected override async Task<bool> RunInternal(SetDefaultGatewayServiceAction action, ObservableTask observable)
   {
      if (action.Value == action.Current)
         return true;
      using var scope = ObservableTask.CreateScope(observable.Guid);
      var imf = App.Services.GetRequiredService<InstallationManagerFactory>();
      // Any Value other than true, including null, stops the gateway installation.
      var result = action.Value == true
         ? await imf.StartDefaultGatewayInstallation(observable.TokenSource.Token)
         : await imf.StopDefaultGatewayInstallation(observable.TokenSource.Token);

      // A missing message is reported as "Unknown Error.".
      return result.Success == true ? true : Fail(observable, result.Message ?? "Unknown Error.");
   }
}
