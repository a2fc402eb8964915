/*
 * Message types that parts of the installer exchange through the CommunityToolkit messenger, each
 * being a plain carrier of data. An installer plan travels with a completion callback and optional
 * texts that tell the receiver how to present it. SendAndWait joins sending a task with awaiting
 * its result, so a sender can hand off work and still get its outcome.
 */
using ELREVIA.Installer.Models;

using CommunityToolkit.Mvvm.Messaging;

using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.Messages
{
    internal sealed class BackgroundTaskMessage(ObservableTask backgroundTask)
    {
        public ObservableTask BackgroundTask { get; } = backgroundTask;

    }

    public class InstallationsUpdatedMessage(Installation[] availableInstallations)
    {
        public Installation[] Installations { get; } = availableInstallations;
    }

    /// <summary>
    /// The receiver reports the outcome through OnCompleted. The init-only properties let the
    /// sender add headers, warning texts, a feedback channel and the originating task without
    /// extending the constructor.
    /// </summary>
    public sealed class InstallerPlanMessage(InstallerPlan plan, Action<bool> onCompleted, bool isElevated = false)
    {
        public InstallerPlan Plan { get; } = plan;

        /// <summary>
        /// A new InstallerPlanAction is built around Plan on every read, so two reads return two
        /// distinct objects.
        /// </summary>
        public InstallerPlanAction PlanAction => new(Plan);

        /// <summary>
        /// Defaults to false when the constructor is called without it.
        /// </summary>
        public bool IsElevated { get; } = isElevated;

        public Action<bool> OnCompleted { get; } = onCompleted;

        /// <summary>
        /// Optional, unlike OnCompleted; the receiver has to check it for null before calling it.
        /// </summary>
        public Action? OnHandled { get; init; }

        public string? InfoHeader { get; init; }

        public string? WarningHeader { get; init; }

        public string? WarningText { get; init; }

        public string? WarningConfirmationText { get; init; }

        /// <summary>How the plan's signature warnings are put to the user.</summary>
        public IInstallerPlanFeedback FeedbackInterface { get; init; } = new InstallerPlanFeedback(null);

        /// <summary>The task the plan was requested from, whose progress is shown meanwhile.</summary>
        public ObservableTask? BackgroundTask { get; init; }
    }

    public static class MessengerExtensions
    {
        /// <summary>
        /// The send's return value is discarded, and the method then awaits the boolean result of
        /// the task's TaskCompletion. ConfigureAwait(true) resumes the caller on the captured
        /// context, such as the UI thread.
        /// </summary>
        public static async Task<bool> SendAndWait(this IMessenger messenger, ObservableTask observableTask)
        {
            _ = messenger.Send(new BackgroundTaskMessage(observableTask));
            return await observableTask.TaskCompletion.Task.ConfigureAwait(true);
        }
    }

    internal sealed class NavigationMessage
    {
        public string Key { get; }
        public NavigationEvent Event { get; }
    }

    internal sealed class NavigationRequestMessage
    {
        public string Key { get; }
        public NavigationRequest Request { get; }
    }

    public sealed class NotificationMessage
    {
        public string Notification { get; }
    }

    internal sealed class PackageInstalledMessage
    {
        public ArtifactId<PackageKey, SemanticVersion> PackageId { get; }
        public string PackageFile { get; }
        public string InstallationPath { get; }
    }

    internal sealed class SelfUpdateMessage
    {
        public Func<ObservableTask> UpdateTaskFactory { get; }
    }

    public sealed class SetupChannelChangedMessage
    {
        public string Channel { get; set; }
    }
}
