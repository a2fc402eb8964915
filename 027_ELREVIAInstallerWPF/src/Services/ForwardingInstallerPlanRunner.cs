/*
 * Runs an installer plan inside a scheduled task named "Starte Installation" by handing it to the
 * action runner that answers a messenger request; with no response the result is false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

public sealed class ForwardingInstallerPlanRunner : IInstallerPlanRunner
{
   /// <summary>
   /// The caller's token cancels the task's token source; when the function ends, even by
   /// exception, the source is cancelled anyway and the task disposed.
   /// </summary>
   Task<bool> Task(string name, Func<ObservableTask, Task<bool>> function, CancellationToken cancellationToken) => ObservableTask.Schedule(name, async observableTask =>
   {
      using var registration = cancellationToken.Register(() => observableTask.TokenSource.Cancel());
      try
      {
         return await function(observableTask);
      }
      finally
      {
         observableTask.TokenSource.Cancel();
         observableTask.Dispose();
      }
   });

   public Task<bool> RunAsync(InstallerPlan plan, CancellationToken cancellationToken) => Task("Starte Installation", async observable =>
   {
      var actionRunner = App.Services.GetRequiredService<IMessenger>()
         .Send(new RequestActionRunnerMessage(TaskCreationOptions.AttachedToParent)) is { HasReceivedResponse: true } request ? request.Response : null;
      if (actionRunner is null)
         return false;

      return await actionRunner.RunAsync(plan, observable.TokenSource.Token);
   }, cancellationToken);
}
