/*
 * Runs installer plans for the main window and reports their outcome in a snackbar queue. Plans
 * arrive as InstallerPlanMessage over the injected messenger. ExecutePlanAsync first asks for
 * confirmation: intermediate signature warnings, then unsigned repository packages, then plan
 * warnings. It then cancels other work and hands the plan to the plan runner. Confirmation dialogs
 * are requested over the default weak-reference messenger, whose answers the constructor wires to
 * the dialog service. While a dialog waits, RunningTask or TaskProgress is swapped and then
 * restored in a finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Exceptions;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using Microsoft.Win32;
using ELREVIA.Installer.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class MainViewModel : ViewModelBase
    {
        

        public MainViewModel(ILogger<MainViewModel> logger, IDialogService dialogService, IInstallerPlanRunner installerPlanRunner, IMessenger messenger)
        {
            _logger = logger;
            DialogService = dialogService;
            _installerPlanRunner = installerPlanRunner;
            _messenger = messenger;
            MessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(10));
            // The confirmations below are asked through the dialog service.
            MessageBoxMessage.RegisterAnswers(WeakReferenceMessenger.Default, dialogService);

            messenger.Register<MainViewModel, InstallationResultMessage>(this, (_, msg) =>
            {
                // The action button retries the same plan, which is passed back as the action
                // argument. A refused or cancelled plan also arrives here with IsSuccessful false,
                // so it is offered a retry too.
                MessageQueue.Enqueue(msg.IsSuccessful ? Properties.Resources.plan_execution_passed : Properties.Resources.plan_execution_failed, Properties.Resources.retry, Retry, msg.Plan);
            });

            _messenger.Register<MainViewModel, InstallerErrorMessage>(this, (_, msg) =>
            {
                // An empty SaveFilePath means the plan could not be saved, so only the exception
                // text is shown. Otherwise the text also names the file the plan was written to.
                var notification = string.IsNullOrEmpty(msg.Message.SaveFilePath) ?
                        string.Format(Properties.Resources.install_plan_serialization_failed, msg.Message.Exception.Message)
                    : string.Format(Properties.Resources.install_plan_serialization_success, msg.Message.Exception.Message, msg.Message.SaveFilePath);

                MessageQueue.Enqueue(notification, "ok".ToUpper(), () => { });
            });

            // The program's update (App): its task, sent for the update's progress view, is the window's running task; its version is announced.
            _messenger.Register<MainViewModel, NavigateMessage>(this, (_, msg) => { if (msg.Parameter is ObservableTask task) RunningTask = task; });
            _messenger.Register<MainViewModel, ELREVIA.Installer.Update.UpdateApplicationMessage>(this, (_, msg) => MessageQueue.Enqueue($"Installer version {msg.Version} is available.", "ok".ToUpper(), () => { }));

            // The lambda is async, so the messenger does not wait for the plan to finish.
            _messenger.Register<MainViewModel, InstallerPlanMessage>(this, async (_, msg) =>
            {
                await ExecutePlanAsync(msg); //Cannot reassign inout variable msg in anonymous method
            });
        }

        public ISnackbarMessageQueue MessageQueue { get; set; } = null!;

        /// <summary>
        /// Declared async void so it can serve as the snackbar action. The retried plan carries a
        /// do-nothing completion callback.
        /// </summary>
        private async void Retry(InstallerPlan plan)
        {
            await ExecutePlanAsync(new(plan, _ => { }));
        }

        public ObservableTask RunningTask
        {
            get => _runningTask;
            private set
            {
                _runningTask = value;
                OnPropertyChanged();
            }
        }

        public TaskProgress TaskProgress { get; } = new();

        /// <summary>
        /// Returns false without asking when partial installation is not enabled or no intermediate
        /// warning exists; otherwise it returns the user's approval. The handle from
        /// SetIntermediateWarning stays alive across the wait for approval.
        /// </summary>
        private async Task<bool> ConfirmIntermediateSignatureWarnings(ObservableTask observable, InstallerPlanMessage msg)
        {
            //Check if intermediate warning may be displayed
            using var disposable = msg.FeedbackInterface.SetIntermediateWarning(null, out IntermediateSignatureWarning? intermediateSignatureWarning, out bool partialEnabled);

            if (!partialEnabled || intermediateSignatureWarning is null)
            {
                return false;
            }

            //Check if user approved of intermediate warning
            var runningTask = RunningTask;

            try
            {
                // The plan's own task is shown while waiting, and the previous task is put back in
                // finally even if the wait throws.
                RunningTask = observable;
                return await intermediateSignatureWarning.WhenApproved;
            }
            finally
            {
                RunningTask = runningTask;
            }
        }

        private async Task<bool> ConfirmInstallerPlanWarnings(InstallerPlanMessage msg, InstallerPlan plan)
        {
            var model = new InstallerPlanConfirmationViewModel(plan);
            // With no warnings the plan passes at once; otherwise the dialog shows this model and
            // the awaited result is the user's choice.
            if (model.WarningText is null && model.PackageSignatureWarnings is null)
            {
                return true;
            }

            var message = Properties.Resources.confirmation_warning;
            var header = model.WarningHeader;

            var messageParameter = new MessageBoxMessage(
                Header: header,
                Message: message,
                Model: model
                );
            // This token on the default messenger is where the constructor registered the dialog
            // answers. The returned message's Task completes with the answer.
            var promiseMessage = WeakReferenceMessenger.Default.Send(messageParameter, "RequestInstallationConfirmation");

            if (msg.BackgroundTask is null)
                return await promiseMessage.Task;

            //Do not update TaskProgresss, if only waiting for user input
            //Do not use msg.BackgroundTask.AddState(), since this will make this method even more convoluted
            var state = TaskProgress.State;
            // While the user decides, the progress display is parked on the uninitialized state,
            // and the old state is restored afterwards. Progress is reset to its default both
            // before and after.
            TaskProgress.State = Properties.Resources.uninitialized_task;
            TaskProgress.Progress = TaskProgress.DefaultProgress;
            try
            {
                var accepted = await promiseMessage.Task;
                return accepted;
            }
            finally
            {
                TaskProgress.State = state;
                TaskProgress.Progress = TaskProgress.DefaultProgress;
            }
        }

        /// <summary>
        /// Asks only when at least one unsigned package is installed from, or available from, the
        /// repository. For example, unsigned packages A (local) and B (repository) set the flag
        /// through B. The Yes/No message then lists every unsigned package as A,B.
        /// </summary>
        private async Task<bool> ConfirmRepositoryPackagesWithoutSignature(InstallerPlanMessage msg, InstallerPlan plan)
        {
            //Check if there are repository packages without signatures

            if (plan.PackagesWithoutSignature.Count() == 0)
            {
                return true;
            }

            var repositoryPackageWithoutSignature = false;
            foreach (var package in plan.PackagesWithoutSignature)
            {
                repositoryPackageWithoutSignature |= package.InstalledOrigin == InstallationOrigin.Repository || package.AvailableOrigin == InstallationOrigin.Repository;
            }

            if (repositoryPackageWithoutSignature == false)
            {
                return true;
            }

            var message = string.Format(Properties.Resources.add_on_no_signature, string.Join(",", plan.PackagesWithoutSignature.Select(p => p.Name)));
            var header = Properties.Resources.header_confirm_install;
            var messageParameter = new MessageBoxMessage(
                Header: header,
                Message: message,
                Button: (int)MessageBoxButton.YesNo
                );
            var promiseMessage = WeakReferenceMessenger.Default.Send(messageParameter, "RequestInstallationConfirmation");

            if (msg.BackgroundTask is null)
                return await promiseMessage.Task;

            //Do not update TaskProgresss, if only waiting for user input
            //Do not use msg.BackgroundTask.AddState(), since this will make this method even more convoluted
            var state = TaskProgress.State;
            TaskProgress.State = Properties.Resources.uninitialized_task;
            TaskProgress.Progress = TaskProgress.DefaultProgress;
            try
            {
                var accepted = await promiseMessage.Task;
                return accepted;
            }
            finally
            {
                TaskProgress.State = state;
                TaskProgress.Progress = TaskProgress.DefaultProgress;
            }
        }

        /// <summary>
        /// Plans that are not UnresolvedInstallerPlan need no confirmation. An intermediate
        /// signature warning takes precedence: its approval is the whole answer, and the other
        /// checks do not run.
        /// </summary>
        private async Task<bool> ConfirmInstallerPlan(ObservableTask observable, InstallerPlanMessage msg)
        {
            if (msg.Plan is not UnresolvedInstallerPlan)
                return true;
            using (msg.FeedbackInterface.SetIntermediateWarning(null, out IntermediateSignatureWarning? intermediateSignatureWarning, out _))
            {
                if (intermediateSignatureWarning != null)
                {
                    return await ConfirmIntermediateSignatureWarnings(observable, msg);
                }
            }

            // Both later checks read this rebuilt plan, which carries the final signature warning
            // data, rather than msg.Plan.
            var plan = msg.Plan.WithData(msg.FeedbackInterface.RegisterFinalSignatureWarning(out var signatureService));
            // The && short-circuits: if the user refuses the unsigned repository packages, the
            // plan warning dialog never appears.
            return await ConfirmRepositoryPackagesWithoutSignature(msg, plan) && await ConfirmInstallerPlanWarnings(msg, plan);
        }

        /// <summary>
        /// Every exit calls msg.OnCompleted, with true only when the runner reported success.
        /// Refusal and cancellation send a failed InstallationResultMessage. Other errors are
        /// logged and shown, except InstallerPlanSerializationException, which leaves the method
        /// after finally has run.
        /// </summary>
        private async Task ExecutePlanAsync(InstallerPlanMessage msg)
        {
            var observable = new ObservableTask { CancellationTokenSource = msg.FeedbackInterface.CancellationTokenSource };

            // Starts as false, so if the wrapped lambda never runs, the plan counts as refused.
            Task<bool> confirmation = Task.FromResult(false);
            var succeeded = false;
            try
            {
                await observable.ExecuteAsync(() => confirmation = ConfirmInstallerPlan(observable, msg));

                if (!await confirmation)
                {
                    // Refusal becomes a cancellation, so it takes the same path as a user cancel.
                    throw new OperationCanceledException();
                }

                //Cancel all other tasks
                var cancellationController = ServiceLocator.CurrentLocator.GetRequiredService<ICancellationController>();
                // Other installer work is cancelled only after confirmation, so a refused plan
                // leaves running tasks alone.
                cancellationController.CancelAll();

                await observable.ExecuteAsync(async () => succeeded = await _installerPlanRunner.ExecuteAsync(msg.Plan!, observable.CancellationToken));
            }
            catch (OperationCanceledException)
            {
                _messenger.Send(new InstallationResultMessage(IsSuccessful: false, Plan: msg.Plan!));
            }
            catch (Exception ex) when (ex is not InstallerPlanSerializationException)
            {
                // The user sees only a generic non-recoverable error text; the log keeps the
                // exception.
                _logger.LogError(ex, ex.Message);

                var notification = Properties.Resources.repository_server_nonrecoverable_error;

                MessageQueue.Enqueue(notification, "ok".ToUpper(), () => { });
            }
            finally
            {
                // The sender learns the outcome, also of a refused or failed plan.
                msg.OnCompleted(succeeded);
            }
        }

        /// <summary>
        /// Logger of the class.
        /// </summary>
        private readonly ILogger _logger;

        private readonly IDialogService DialogService;
        private ObservableTask _runningTask = null!;
        private readonly IInstallerPlanRunner _installerPlanRunner;
        private readonly IMessenger _messenger;
    }
}
