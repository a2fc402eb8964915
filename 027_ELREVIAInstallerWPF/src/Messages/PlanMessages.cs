using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>The outcome of a plan run, for the snackbar (with Retry).</summary>
    public sealed record InstallationResultMessage(bool IsSuccessful, InstallerPlan Plan);

    public static class InstallerPlanMessenger
    {
        /// <summary>Sends the action as a one-step plan named <paramref name="name"/> for the main view model to run; true when it succeeded.</summary>
        public static Task<bool> RunPlanAsync(this IMessenger messenger, string name, IInstallerAction action)
        {
            var done = new TaskCompletionSource<bool>();
            messenger.Send(new InstallerPlanMessage(new InstallerPlan(name, name) { Actions = [action] }, result => done.TrySetResult(result)));
            return done.Task;
        }
    }

    /// <summary>A plan file that could not be read, and where it was saved for inspection (empty: nowhere).</summary>
    public sealed record InstallerError(Exception Exception, string? SaveFilePath);

    public sealed record InstallerErrorMessage(InstallerError Message);

    /// <summary>A question for the user (MessageBoxButton as int, or a confirmation model); the answer completes Task.</summary>
    public sealed class MessageBoxMessage(string Header, string Message, int Button = (int)MessageBoxButton.OK, object? Model = null)
    {
        private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string Header { get; } = Header;
        public string Message { get; } = Message;
        public int Button { get; } = Button;
        public object? Model { get; } = Model;
        public Task<bool> Task => _answer.Task;
        public void Reply(bool accepted) => _answer.TrySetResult(accepted);

        /// <summary>Answers the questions sent with the tokens "Request" and "RequestInstallationConfirmation" through the dialog service.</summary>
        public static void RegisterAnswers(IMessenger messenger, IDialogService dialogService)
        {
            foreach (var token in new[] { "Request", "RequestInstallationConfirmation" })
                messenger.Register<MessageBoxMessage, string>(dialogService, token, static (dialogs, m) =>
                {
                    var text = m.Model is IConfirmationViewModel model
                        ? string.Join(Environment.NewLine + Environment.NewLine, new[] { m.Message, model.GetInfoText(), model.GetWarningText(), model.WarningConfirmationText }.Where(s => !string.IsNullOrEmpty(s)))
                        : m.Message;
                    var button = (MessageBoxButton)m.Button;
                    var answer = ((IDialogService)dialogs).ShowMessage(text, m.Header, isCancellable: button is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel,
                        isYesNo: button is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel || m.Model is not null);
                    if (m.Model is IConfirmationViewModel confirmation) confirmation.IsConfirmed = answer == true;
                    m.Reply(answer == true);
                });
        }
    }

    /// <summary>How a plan's signature warnings are put to the user.</summary>
    public interface IInstallerPlanFeedback
    {
        CancellationTokenSource CancellationTokenSource { get; }
        /// <summary>Puts <paramref name="warning"/> in place of the pending intermediate warning (given out) until disposed; <paramref name="partialEnabled"/>: a partial installation may go on after one.</summary>
        IDisposable SetIntermediateWarning(IntermediateSignatureWarning? warning, out IntermediateSignatureWarning? current, out bool partialEnabled);
        /// <summary>The data the plan's runners get: the signature service the user's confirmation was made with.</summary>
        object? RegisterFinalSignatureWarning(out ICertificateService? signatureService);
    }

    public sealed class InstallerPlanFeedback(ICertificateService? signatureService, bool partialEnabled = false) : IInstallerPlanFeedback
    {
        private IntermediateSignatureWarning? _warning;

        public CancellationTokenSource CancellationTokenSource { get; } = new();

        public IDisposable SetIntermediateWarning(IntermediateSignatureWarning? warning, out IntermediateSignatureWarning? current, out bool partialEnabled)
        {
            current = _warning;
            partialEnabled = partialEnabledValue;
            var previous = _warning;
            _warning = warning;
            return new Restore(() => _warning = previous);
        }

        public object? RegisterFinalSignatureWarning(out ICertificateService? signatureService)
        {
            signatureService = this.signatureService;
            return signatureService;
        }

        private readonly bool partialEnabledValue = partialEnabled;
        private readonly ICertificateService? signatureService = signatureService;

        private sealed class Restore(Action restore) : IDisposable
        {
            public void Dispose() => restore();
        }
    }
}
