/*
 * Shared base for runners that each handle one action type: RunAsync casts the action to that type
 * and runs the subclass's RunInternal inside a scheduled ObservableTask named by TaskName. Fail
 * reports errors by showing a message unless the task is silent, and by logging the error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Messages;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

internal abstract class InstallationActionRunnerBase<TAction> : IInstallerActionRunner where TAction : IInstallerAction
{
   protected readonly IMessenger _messenger = App.Services.GetRequiredService<IMessenger>();
   public Type ActionType => typeof(TAction);

   protected abstract string TaskName { get; }

   private Task<bool> Task(string name, Func<ObservableTask, Task<bool>> function, CancellationToken cancellationToken) => ObservableTask.Schedule(name, async observableTask =>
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

   protected abstract Task<bool> RunInternal(TAction action, ObservableTask observable);

   public Task<bool> RunAsync(IInstallerAction action, CancellationToken cancellationToken) =>
      Task(TaskName, ot => ot is { } observable ? RunInternal((TAction)action, observable) : System.Threading.Tasks.Task.FromResult(false), cancellationToken);

   /// <summary>
   /// The message dialog is started but not awaited; the log line is prefixed with the action
   /// type's name, such as "InstallPackagesAction: reason".
   /// </summary>
   protected static bool Fail(ObservableTask observable, string reason)
   {
      if (observable.Silent == false)
         _ = observable.ShowMessageAsync(reason);
      return  observable.MessengerInstance.Send(new LogMessages( new[]
         {
            $"{typeof(TAction).Name}: {reason}",
         })) is null;
   }
}
