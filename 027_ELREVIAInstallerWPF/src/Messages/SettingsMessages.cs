namespace ELREVIA.Installer.WPF.Messages;

public enum Topic { Progress, EditMode, RecentInstallationsClear }

/// <summary>A page state the settings page follows: a task in progress, the edit mode, the clearing of the recent installations.</summary>
public sealed record RefreshMeMessage(Topic Topic, bool IsActive);

/// <summary>Asks for the channel of type <typeparamref name="T"/> shown with the name; the answer is put into Result (null: none).</summary>
public sealed class ResourceSearchCompletedMessage<T>(string resourceName) where T : class
{
    public string ResourceName { get; } = resourceName;
    public T? Result { get; set; }
}

/// <summary>The source of a list of <typeparamref name="T"/> was loaded again; the lists are filled again from it.</summary>
public sealed record ReloadedMessage<T>;

/// <summary>Loading the source of a list of <typeparamref name="T"/> failed.</summary>
public sealed record ReloadFailedMessage<T>(Exception Exception);
